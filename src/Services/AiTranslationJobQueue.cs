/*
 * Starts a translation job in two steps. It first saves a queued record with the items in the job
 * store under a new ID, then passes that ID and the languages to Hangfire for
 * AiTranslationJobProcessor to run. Status reads go straight to the store.
 */
using Cheapskate.AITranslator.Models;
using Hangfire;

namespace Cheapskate.AITranslator.Services;

public sealed class AiTranslationJobQueue : ITranslationJobQueue
{
    private readonly AiTranslationJobStore _store;
    private readonly IBackgroundJobClient _backgroundJobs;

    public AiTranslationJobQueue(
        AiTranslationJobStore store,
        IBackgroundJobClient backgroundJobs)
    {
        _store = store;
        _backgroundJobs = backgroundJobs;
    }

    public string Enqueue(
        IReadOnlyCollection<TranslationWorkItem> items,
        string pageId,
        string sourceLanguage,
        string targetLanguage)
    {
        ArgumentNullException.ThrowIfNull(items);

        // The "N" format (32 hex digits, no dashes) is the only form the store's identity parsing
        // accepts.
        var jobId = Guid.NewGuid().ToString("N");
        _store.Create(jobId, items);

        try
        {
            _backgroundJobs.Enqueue<AiTranslationJobProcessor>(
                processor => processor.ExecuteAsync(
                    jobId,
                    pageId,
                    sourceLanguage,
                    targetLanguage,
                    CancellationToken.None));
        }
        catch (Exception exception)
        {
            // The record was saved before the enqueue. If Hangfire rejects the job, the record is
            // marked failed so it does not stay Queued with no run behind it, and the exception is
            // rethrown.
            _store.MarkFailed(jobId, exception.Message);
            throw;
        }

        return jobId;
    }

    public TranslationJobStatus? GetStatus(string jobId) => _store.GetStatus(jobId);
}
