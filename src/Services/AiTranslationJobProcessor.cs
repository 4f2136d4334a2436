/*
 * Runs one translation job for Hangfire. It reads the job's items from AiTranslationJobStore,
 * sends the ones not yet translated through the selected provider, and stores each batch's
 * translations at once, so a requeued job resumes where it stopped. It then writes the
 * translations into the target-language drafts, by the property paths that
 * LanguageVersionCreationService builds, and saves each draft without publishing it. Any error is
 * thrown, so Hangfire's failure path records it in the store.
 */
using System.Collections;
using System.Text.RegularExpressions;
using Cheapskate.AITranslator.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using Microsoft.Extensions.Logging;

namespace Cheapskate.AITranslator.Services;

public sealed class AiTranslationJobProcessor
{
    /// <summary>The reserved path under which the content name is queued.</summary>
    private const string ContentNamePath = "$content-name";

    /// <summary>Splits "MainArea[1].InlineBlock.Heading" into MainArea, [1], InlineBlock and Heading.</summary>
    private static readonly Regex PathSegments = new(@"([^.\[\]]+)|\[(\d+)\]", RegexOptions.Compiled);

    private readonly AiTranslationJobStore _store;
    private readonly IAiTranslationClient _client;
    private readonly IAiTranslationSettingsService _settings;
    private readonly IContentRepository _contentRepository;
    private readonly ProjectRepository _projectRepository;
    private readonly ILogger<AiTranslationJobProcessor> _logger;

    public AiTranslationJobProcessor(
        AiTranslationJobStore store,
        IAiTranslationClient client,
        IAiTranslationSettingsService settings,
        IContentRepository contentRepository,
        ProjectRepository projectRepository,
        ILogger<AiTranslationJobProcessor> logger)
    {
        _store = store;
        _client = client;
        _settings = settings;
        _contentRepository = contentRepository;
        _projectRepository = projectRepository;
        _logger = logger;
    }

    public async Task ExecuteAsync(
        string jobId,
        string pageId,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        var settings = _settings.Get();
        if (!settings.Enabled)
        {
            throw new InvalidOperationException("AI translation is disabled.");
        }

        if (!settings.IsConfigured)
        {
            throw new InvalidOperationException($"The AI translation provider '{settings.ProviderId}' is not configured.");
        }

        // An error left by an earlier failed run is cleared when the job runs again.
        _store.Update(jobId, record =>
        {
            record.State = TranslationJobState.Running;
            record.Error = null;
        });
        var record = _store.Load(jobId);
        var payload = _store.LoadPayload(record);
        _logger.LogInformation(
            "Running AI translation job {JobId} for page {PageId} from {SourceLanguage} to {TargetLanguage}",
            jobId, pageId, sourceLanguage, targetLanguage);

        foreach (var batch in CreateBatches(payload.Items.Where(item => !item.TranslationCompleted).ToList(), settings))
        {
            var translations = await _client.TranslateAsync(
                batch.Select(item => item.ToWorkItem(jobId)).ToList(),
                settings,
                cancellationToken);
            foreach (var item in batch)
            {
                if (translations.TryGetValue(item.ToWorkItem(jobId).Key, out var translation))
                {
                    item.Translation = translation;
                    item.TranslationCompleted = true;
                }
            }

            _store.SavePayload(jobId, record, payload);
        }

        var untranslated = payload.Items.Count(item => !item.TranslationCompleted);
        if (untranslated > 0)
        {
            throw new InvalidOperationException($"The provider returned no translation for {untranslated} item(s).");
        }

        foreach (var draftItems in payload.Items.Where(item => !item.Applied).GroupBy(item => (item.ContentLink, item.Language)))
        {
            var workItem = draftItems.First().ToWorkItem(jobId);
            var draft = LanguageVersionCreationService.CreateWritableContentClone(
                _contentRepository.Get<IContent>(workItem.ContentLink, new LanguageSelector(workItem.Language)));
            foreach (var item in draftItems)
            {
                WriteTranslation(draft, item.PropertyName, item.Translation ?? string.Empty);
            }

            var savedContentLink = _contentRepository.Save(draft, SaveAction.Save, AccessLevel.NoAccess);
            if (workItem.ProjectId.HasValue)
            {
                ProjectItemHelper.SaveDraft(_projectRepository, workItem.ProjectId.Value, _contentRepository.Get<IContent>(savedContentLink));
            }

            foreach (var item in draftItems)
            {
                item.Applied = true;
            }

            _store.SavePayload(jobId, record, payload);
        }

        _store.Update(jobId, completed => completed.State = TranslationJobState.Completed);
    }

    /// <summary>
    /// Without ConserveApiCalls every item is its own request. With it, items share requests, and
    /// where the provider settings give token limits a request stays within the smaller one,
    /// counting about four characters a token; an item larger than the limit goes alone.
    /// </summary>
    private static IEnumerable<List<AiTranslationJobItem>> CreateBatches(
        List<AiTranslationJobItem> items,
        AiTranslationRuntimeSettings settings)
    {
        if (!settings.ConserveApiCalls)
        {
            return items.Select(item => new List<AiTranslationJobItem> { item });
        }

        var limits = settings.ProviderSettings as ChatCompletionProviderSettings;
        var tokenLimit = Math.Min(limits?.MaxInputTokens ?? int.MaxValue, limits?.MaxOutputTokens ?? int.MaxValue);
        var batches = new List<List<AiTranslationJobItem>>();
        var tokens = 0;
        foreach (var item in items)
        {
            var itemTokens = item.SourceText.Length / 4 + 1;
            if (batches.Count == 0 || tokens + itemTokens > tokenLimit)
            {
                batches.Add([]);
                tokens = 0;
            }

            batches[^1].Add(item);
            tokens += itemTokens;
        }

        return batches;
    }

    /// <summary>
    /// Follows a path such as "Links[2].Text", "MainArea[1].InlineBlock.Heading" or
    /// "Block.UnstructuredData[0].InlineBlock.Title" from the content: a name is a property of
    /// the content or block, else a member of the object (LinkItem.Text, ContentAreaItem.InlineBlock,
    /// ExperienceData.UnstructuredData), and an index is an item of a content area or list.
    /// </summary>
    private static void WriteTranslation(IContent content, string propertyPath, string translation)
    {
        if (propertyPath == ContentNamePath)
        {
            content.Name = translation;
            return;
        }

        var segments = PathSegments.Matches(propertyPath);
        object? owner = content;
        for (var index = 0; index < segments.Count; index++)
        {
            var isLast = index == segments.Count - 1;
            var segment = segments[index];
            if (segment.Groups[2].Success)
            {
                var list = owner is ContentArea contentArea ? (IList)contentArea.Items : owner as IList;
                var position = int.Parse(segment.Groups[2].Value);
                if (list is null || position >= list.Count)
                {
                    throw new InvalidOperationException($"Property path '{propertyPath}' was not found on content {content.ContentLink}.");
                }

                owner = isLast ? list[position] = ToValue(list[position], translation) : list[position];
                continue;
            }

            var name = segment.Groups[1].Value;
            if (owner is IContent ownerContent && ownerContent.Property?[name] is PropertyData property)
            {
                owner = isLast ? property.Value = ToValue(property.Value, translation) : property.Value;
                continue;
            }

            var member = owner?.GetType().GetProperty(name)
                ?? throw new InvalidOperationException($"Property path '{propertyPath}' was not found on content {content.ContentLink}.");
            if (isLast)
            {
                member.SetValue(owner, ToValue(member.GetValue(owner), translation));
            }
            else
            {
                owner = member.GetValue(owner);
            }
        }
    }

    /// <summary>Keeps the value's kind: rich text stays an XhtmlString, anything else is text.</summary>
    private static object ToValue(object? currentValue, string translation) =>
        currentValue is XhtmlString ? new XhtmlString(translation) : translation;
}
