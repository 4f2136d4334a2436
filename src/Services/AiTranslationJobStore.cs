/*
 * Keeps translation jobs in an EPiServer dynamic data store, one record per job, keyed by an
 * identity built from the job's GUID. Each record holds the state, counters, error and a JSON copy
 * of the work items. Callers Load a record, LoadPayload its items, change them, and SavePayload,
 * which recalculates the counters from the item flags. Update underlies MarkFailed and
 * ClearPayload; both throw if the record is missing.
 */
using System.Text.Json;
using Cheapskate.AITranslator.Models;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Cheapskate.AITranslator.Services;

public sealed class AiTranslationJobStore
{
    private const string StoreName = "CheapskateAiTranslationJobs";

    /// <summary>
    /// Static, so every instance shares one guard around creating the store.
    /// </summary>
    private static readonly object StoreLock = new();
    /// <summary>
    /// Web defaults: camelCase property names, and case-insensitive matching when reading back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public void Create(
        string jobId,
        IReadOnlyCollection<TranslationWorkItem> items)
    {
        // The content reference is kept as its string form; ToWorkItem parses it back.
        var payload = new AiTranslationJobPayload
        {
            Items = items.Select(item => new AiTranslationJobItem
            {
                ContentLink = item.ContentLink.ToString(),
                Language = item.Language,
                PropertyName = item.PropertyName,
                SourceText = item.SourceText,
                Tone = item.Tone,
                ProjectId = item.ProjectId
            }).ToList()
        };

        // Translated and Completed start at zero; only SavePayload or an Update callback changes
        // them.
        var record = new AiTranslationJobRecord
        {
            State = TranslationJobState.Queued,
            Total = payload.Items.Count,
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
            UpdatedUtc = DateTime.UtcNow
        };

        GetStore().Save(record, GetIdentity(jobId));
    }

    public TranslationJobStatus? GetStatus(string jobId)
    {
        // An unparseable ID returns null here rather than throwing, unlike Load and Update.
        if (!TryGetIdentity(jobId, out var identity))
        {
            return null;
        }

        var record = GetStore().Load<AiTranslationJobRecord>(identity);
        return record is null
            ? null
            : new TranslationJobStatus
            {
                JobId = jobId,
                State = record.State,
                Total = record.Total,
                Translated = record.State == TranslationJobState.Completed
                    ? record.Total
                    : record.Translated,
                Completed = record.State == TranslationJobState.Completed
                    ? record.Total
                    : record.Completed,
                Error = record.Error
            };
    }

    /// <summary>
    /// Throws ArgumentException for a malformed ID and InvalidOperationException when no record
    /// exists.
    /// </summary>
    public AiTranslationJobRecord Load(string jobId)
    {
        var identity = GetIdentity(jobId);
        return GetStore().Load<AiTranslationJobRecord>(identity)
            ?? throw new InvalidOperationException($"Translation job '{jobId}' was not found.");
    }

    /// <summary>
    /// After ClearPayload, PayloadJson is empty, and System.Text.Json throws JsonException for
    /// empty input instead of returning null.
    /// </summary>
    public AiTranslationJobPayload LoadPayload(AiTranslationJobRecord record)
    {
        return JsonSerializer.Deserialize<AiTranslationJobPayload>(
                   record.PayloadJson,
                   JsonOptions)
               ?? throw new InvalidOperationException(
                   "The persisted AI translation job payload is invalid.");
    }

    public void SavePayload(
        string jobId,
        AiTranslationJobRecord record,
        AiTranslationJobPayload payload)
    {
        record.PayloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        // The counters are recounted from the flags on every save. For example, three items with
        // two translated and one applied give Translated 2 and Completed 1. State is left
        // unchanged.
        record.Translated = payload.Items.Count(item => item.TranslationCompleted);
        record.Completed = payload.Items.Count(item => item.Applied);
        record.UpdatedUtc = DateTime.UtcNow;
        GetStore().Save(record, GetIdentity(jobId));
    }

    public void Update(string jobId, Action<AiTranslationJobRecord> update)
    {
        ArgumentNullException.ThrowIfNull(update);

        var store = GetStore();
        var identity = GetIdentity(jobId);
        var record = store.Load<AiTranslationJobRecord>(identity)
                     ?? throw new InvalidOperationException(
                         $"Translation job '{jobId}' was not found.");
        // The callback runs before the timestamp is set, so every change made through Update gets
        // a fresh UpdatedUtc.
        update(record);
        record.UpdatedUtc = DateTime.UtcNow;
        store.Save(record, identity);
    }

    public void MarkFailed(string jobId, string error)
    {
        Update(jobId, record =>
        {
            record.State = TranslationJobState.Failed;
            record.Error = error;
        });
    }

    public void ClearPayload(string jobId)
    {
        // Drops only the items JSON; state, counters and error stay readable through GetStatus.
        Update(jobId, record => record.PayloadJson = string.Empty);
    }

    /// <summary>
    /// The first lookup is done without the lock. The second lookup inside the lock stops two
    /// threads from both creating the store.
    /// </summary>
    private static DynamicDataStore GetStore()
    {
        var factory = DynamicDataStoreFactory.Instance;
        var store = factory.GetStore(StoreName);
        if (store is not null)
        {
            return store;
        }

        lock (StoreLock)
        {
            return factory.GetStore(StoreName)
                   ?? factory.CreateStore(StoreName, typeof(AiTranslationJobRecord));
        }
    }

    private static Identity GetIdentity(string jobId)
    {
        if (!TryGetIdentity(jobId, out var identity))
        {
            throw new ArgumentException("The translation job ID is invalid.", nameof(jobId));
        }

        return identity;
    }

    /// <summary>
    /// The identity comes only from the parsed GUID, so the same job ID always addresses the same
    /// record.
    /// </summary>
    private static bool TryGetIdentity(string jobId, out Identity identity)
    {
        if (Guid.TryParseExact(jobId, "N", out var id))
        {
            identity = Identity.NewIdentity(id);
            return true;
        }

        identity = null!;
        return false;
    }
}

/// <summary>
/// Persisted per-job row; PayloadJson holds a serialized AiTranslationJobPayload.
/// </summary>
public sealed class AiTranslationJobRecord
{
    public string PayloadJson { get; set; } = string.Empty;

    public TranslationJobState State { get; set; }

    public int Total { get; set; }

    public int Translated { get; set; }

    public int Completed { get; set; }

    public string? Error { get; set; }

    public DateTime UpdatedUtc { get; set; }
}

public sealed class AiTranslationJobPayload
{
    public List<AiTranslationJobItem> Items { get; set; } = [];
}

public sealed class AiTranslationJobItem
{
    public string ContentLink { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;

    public string PropertyName { get; set; } = string.Empty;

    public string SourceText { get; set; } = string.Empty;

    public TranslationTone Tone { get; set; }

    public int? ProjectId { get; set; }

    public string? Translation { get; set; }

    /// <summary>
    /// TranslationCompleted feeds the Translated count and Applied feeds Completed in SavePayload.
    /// </summary>
    public bool TranslationCompleted { get; set; }

    public bool Applied { get; set; }

    /// <summary>
    /// Rebuilds a work item from its stored form. It throws if the stored content link no longer
    /// parses.
    /// </summary>
    public TranslationWorkItem ToWorkItem(string jobId)
    {
        if (!ContentReference.TryParse(ContentLink, out var parsedContentLink))
        {
            throw new InvalidOperationException(
                $"Persisted content reference '{ContentLink}' is invalid.");
        }

        return new TranslationWorkItem(
            jobId,
            parsedContentLink,
            Language,
            PropertyName,
            SourceText,
            Tone,
            ProjectId);
    }
}
