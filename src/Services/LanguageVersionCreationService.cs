/*
 * Creates draft language branches for a content item and, on request, for the content reachable
 * from it, then hands translatable text to a job queue. CreateLanguageVersionsAsync loads the
 * master-language copy and resolves the target cultures and an optional project. For each culture
 * it runs a fresh depth-first walk through ProcessNode, which creates and saves one draft per node
 * and recurses through content-area links, nested blocks and child pages. While properties are
 * copied, the Queue and Collect helpers gather TranslationWorkItem entries into a per-culture
 * list, which is enqueued once after that culture's walk. A per-culture set of content GUIDs stops
 * repeat visits and cycles. Created, already-existing, catalog-skipped and failed nodes are each
 * recorded as an item in the shared result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Cheapskate.AITranslator.Models;
using EPiServer.SpecializedProperties;
using EPiServer.VisualBuilder;
using Microsoft.Extensions.Logging;

namespace Cheapskate.AITranslator.Services;

/// <summary>
/// Implementation for creating language versions.
/// </summary>
public class LanguageVersionCreationService : ILanguageVersionCreationService
{
    /// <summary>
    /// Full type name that IsCommerceCatalogContent compares against each type in a content
    /// object's base-type chain. Matching by name means this code needs no compile-time reference
    /// to that type.
    /// </summary>
    private const string CommerceCatalogContentBaseTypeName = "EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase";
    /// <summary>
    /// Reason text placed on every SkippedCatalogContent item, both for a skipped root and for a
    /// skipped node reached during traversal.
    /// </summary>
    private const string CommerceCatalogSkipReason = "Commerce catalog content is excluded unless 'Translate linked catalog contents' is selected.";

    /// <summary>
    /// Injected collaborators. The constructor rejects a null for any of them, so the other members
    /// never test these fields for null.
    /// </summary>
    private readonly IContentRepository _contentRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentVersionRepository _contentVersionRepository;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly ProjectRepository _projectRepository;
    private readonly IAiTranslationSettingsService _translationSettings;
    private readonly ITranslationJobQueue _translationJobs;
    private readonly ILogger<LanguageVersionCreationService> _logger;

    public LanguageVersionCreationService(
        IContentRepository contentRepository,
        IContentTypeRepository contentTypeRepository,
        IContentVersionRepository contentVersionRepository,
        ILanguageBranchRepository languageBranchRepository,
        ProjectRepository projectRepository,
        ILogger<LanguageVersionCreationService> logger,
        IAiTranslationSettingsService translationSettings,
        ITranslationJobQueue translationJobs)
    {
        _contentRepository = contentRepository ?? throw new ArgumentNullException(nameof(contentRepository));
        _contentTypeRepository = contentTypeRepository ?? throw new ArgumentNullException(nameof(contentTypeRepository));
        _contentVersionRepository = contentVersionRepository ?? throw new ArgumentNullException(nameof(contentVersionRepository));
        _languageBranchRepository = languageBranchRepository ?? throw new ArgumentNullException(nameof(languageBranchRepository));
        _projectRepository = projectRepository ?? throw new ArgumentNullException(nameof(projectRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _translationSettings = translationSettings ?? throw new ArgumentNullException(nameof(translationSettings));
        _translationJobs = translationJobs ?? throw new ArgumentNullException(nameof(translationJobs));
    }

    /// <summary>
    /// Returns false for non-localizable content and for the SysRoot type, which are the same two
    /// cases where GetLanguageOptions and CreateLanguageVersionsAsync throw. A null or empty link
    /// throws instead of returning false.
    /// </summary>
    public bool IsContentLocalizable(ContentReference contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentNullException(nameof(contentLink));
        }

        var content = _contentRepository.Get<IContent>(contentLink);
        return content is ILocalizable && !IsSysRoot(content);
    }

    public ContentLanguageOptionsResult GetLanguageOptions(ContentReference contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentNullException(nameof(contentLink));
        }

        // This load uses the repository's default language handling. Only the master culture and
        // the branch list matter here, and both come from the content itself.
        var content = _contentRepository.Get<IContent>(contentLink);
        if (content is not ILocalizable || IsSysRoot(content))
        {
            throw new InvalidOperationException("Language versions can only be created for localizable content.");
        }

        // Falls back to "en" when the content reports no master language (see GetMasterCulture),
        // so IsMasterLanguage is still set for that branch.
        var masterCulture = GetMasterCulture(content);
        // Culture names of the branches that already exist. Case-insensitive matching lets a
        // LanguageID such as "sv" match a culture name such as "SV".
        var existingBranches = _contentRepository.GetLanguageBranches<IContent>(contentLink)
            .Select(GetContentCulture)
            .Where(c => c != null)
            .Select(c => c!.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Lists only enabled branches, so a language that exists on the content but is disabled on
        // the site is not offered.
        var languages = _languageBranchRepository.ListEnabled()
            .Select(lb => new LanguageOptionDto
            {
                LanguageId = lb.LanguageID,
                Name = lb.Name,
                DisplayName = lb.Culture.DisplayName,
                ExistsOnContent = existingBranches.Contains(lb.LanguageID),
                IsMasterLanguage = lb.LanguageID.Equals(masterCulture.Name, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();

        var runtimeSettings = _translationSettings.Get();

        return new ContentLanguageOptionsResult
        {
            ContentLink = contentLink,
            ContentName = content.Name,
            MasterLanguage = masterCulture.Name,
            Languages = languages,
            AiTranslationConfigured = runtimeSettings.Enabled && runtimeSettings.IsConfigured,
            Projects = _projectRepository.List()
                .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
                .Select(project => new ProjectOptionDto
                {
                    Id = project.ID,
                    Name = project.Name
                })
                .ToList()
        };
    }

    /// <summary>
    /// All work runs synchronously and the finished result is wrapped in Task.FromResult. The token
    /// is read only between target cultures, so cancellation never stops a culture's walk part-way.
    /// </summary>
    public Task<LanguageVersionCreationResult> CreateLanguageVersionsAsync(LanguageVersionCreationRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (ContentReference.IsNullOrEmpty(request.ContentLink))
        {
            throw new ArgumentException("ContentLink cannot be null or empty", nameof(request));
        }

        var result = new LanguageVersionCreationResult();
        // Loads through GetMasterContentForCloning so the copy used is in the master language even
        // when the request itself carries a target language.
        var content = GetMasterContentForCloning(request.ContentLink);
        if (content is not ILocalizable || IsSysRoot(content))
        {
            throw new InvalidOperationException("Language versions can only be created for localizable content.");
        }

        var masterCulture = GetMasterCulture(content);
        // When the resolved list is empty, for example because every requested language is
        // disabled or is the master, an empty result is returned and nothing is saved.
        var targetCultures = ResolveTargetCultures(request, masterCulture);
        if (targetCultures.Count == 0)
        {
            _logger.LogInformation("No target languages to create for content {ContentLink}", request.ContentLink);
            return Task.FromResult(result);
        }

        // A catalog root with catalog contents not included ends here with one skipped item per
        // target culture. Because this return comes before ResolveProject, no project is created
        // in this case.
        if (IsCommerceCatalogContent(content) && !request.IncludeLinkedCatalogContents)
        {
            // Prefers the CMS content type name and uses the CLR type name only when the content
            // type cannot be loaded. ProcessNode uses the same fallback.
            var rootContentType = _contentTypeRepository.Load(content.ContentTypeID)?.Name ?? content.GetType().Name;
            foreach (var targetCulture in targetCultures)
            {
                result.Items.Add(new LanguageVersionItemResult
                {
                    ContentLink = content.ContentLink,
                    Name = content.Name,
                    Language = targetCulture.Name,
                    ContentType = rootContentType,
                    Status = LanguageCreationStatus.SkippedCatalogContent,
                    Reason = CommerceCatalogSkipReason
                });
            }

            _logger.LogInformation("Commerce catalog content {ContentLink} was skipped for all target languages because linked catalog contents were not enabled", content.ContentLink);
            return Task.FromResult(result);
        }

        // The project is resolved once, before any culture is processed. A newly created project
        // is therefore saved even if every node is later skipped or fails.
        var project = ResolveProject(request, content);
        if (project != null)
        {
            result.ProjectId = project.ID;
            result.ProjectName = project.Name;
        }

        foreach (var targetCulture in targetCultures)
        {
            // On cancellation the cultures already done stay in the result and the rest are left
            // out; no exception is raised.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Both collections are created fresh for each culture. A node visited for one language
            // is visited again for the next, and each culture's translation items stay separate.
            var visitedGuids = new HashSet<Guid>();
            var translationItems = new List<TranslationWorkItem>();
            ProcessNode(
                content,
                targetCulture,
                visitedGuids,
                result,
                translationItems,
                request.IncludeLinkedContents,
                request.IncludeChildPages,
                request.IncludeLinkedCatalogContents,
                request.UseAiTranslation,
                request.Tone,
                project?.ID);

            // At most one job is queued per culture. It holds the items of the whole walk and is
            // keyed by the root's numeric ID written with invariant culture, even when most items
            // belong to linked or child content.
            if (request.UseAiTranslation && translationItems.Count > 0)
            {
                result.TranslationJobIds.Add(_translationJobs.Enqueue(
                    translationItems,
                    content.ContentLink.ID.ToString(CultureInfo.InvariantCulture),
                    masterCulture.Name,
                    targetCulture.Name));
            }
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Handles one node for one culture, then recurses. Null, non-localizable and already-visited
    /// nodes are only logged, with no result item. Existing branches and failed creations still go
    /// on to the traversal steps, so their linked content and children are processed.
    /// </summary>
    private void ProcessNode(
        IContent content,
        CultureInfo targetCulture,
        HashSet<Guid> visitedGuids,
        LanguageVersionCreationResult result,
        List<TranslationWorkItem> translationItems,
        bool includeLinkedContents,
        bool includeChildPages,
        bool includeLinkedCatalogContents,
        bool useAiTranslation,
        TranslationTone tone,
        int? projectId)
    {
        if (content == null)
        {
            _logger.LogInformation("Language version node skipped: content is null for target language {Language}", targetCulture.Name);
            return;
        }

        if (content is not ILocalizable)
        {
            _logger.LogInformation("Language version node skipped: content {ContentLink} ({ContentType}) is not localizable for target language {Language}", content.ContentLink, content.GetType().FullName, targetCulture.Name);
            return;
        }

        // HashSet.Add returns false for a GUID already present. This single call both marks the
        // node and detects repeat visits, which ends cycles such as a block that links back to its
        // page.
        if (!visitedGuids.Add(content.ContentGuid))
        {
            _logger.LogInformation("Language version node skipped: content {ContentLink} already visited for target language {Language}", content.ContentLink, targetCulture.Name);
            return;
        }

        var contentType = _contentTypeRepository.Load(content.ContentTypeID);
        var contentTypeName = contentType?.Name ?? content.GetType().Name;

        // A catalog node reached during traversal is reported and its links and children are not
        // walked, because this return comes before the traversal calls.
        if (IsCommerceCatalogContent(content) && !includeLinkedCatalogContents)
        {
            result.Items.Add(new LanguageVersionItemResult
            {
                ContentLink = content.ContentLink,
                Name = content.Name,
                Language = targetCulture.Name,
                ContentType = contentTypeName,
                Status = LanguageCreationStatus.SkippedCatalogContent,
                Reason = CommerceCatalogSkipReason
            });
            _logger.LogInformation("Commerce catalog content {ContentLink} was skipped for target language {Language}", content.ContentLink, targetCulture.Name);
            return;
        }

        // Branches are read for each node, so an existing target branch is found even when it was
        // created outside this run.
        var localizedBranches = _contentRepository.GetLanguageBranches<IContent>(content.ContentLink);

        // Check whether this content already has a branch in the target language.
        var contentLocalized = localizedBranches.Any(b =>
        {
            var contentCulture = GetContentCulture(b);
            return contentCulture != null && contentCulture.Name.Equals(targetCulture.Name, StringComparison.OrdinalIgnoreCase);
        });

        if (contentLocalized)
        {
            result.Items.Add(new LanguageVersionItemResult
            {
                ContentLink = content.ContentLink,
                Name = content.Name,
                Language = targetCulture.Name,
                ContentType = contentTypeName,
                Status = LanguageCreationStatus.SkippedAlreadyExists,
                Reason = $"Language branch '{targetCulture.Name}' already exists"
            });
        }
        else
        {
            try
            {
                // Asks the repository for a new branch in the target culture. The object it
                // returns is turned into a writable copy before any property is set.
                var localeContent = _contentRepository.CreateLanguageBranch<IContent>(content.ContentLink, targetCulture);
                var newVersion = CreateWritableContentClone(localeContent);

                // If the new branch has no name, it takes the master's name.
                // CopyLanguageSpecificProperties applies the same rule as well.
                if (string.IsNullOrEmpty(newVersion.Name) && !string.IsNullOrEmpty(content.Name))
                {
                    newVersion.Name = content.Name;
                }

                // Items go into a local list first and join the culture's list only after Save
                // succeeds. A node that throws while copying or saving adds no translation items.
                var copiedTranslationItems = new List<TranslationWorkItem>();
                CopyLanguageSpecificProperties(content, newVersion, contentType, copiedTranslationItems, targetCulture, useAiTranslation, tone, projectId);

                // SaveAction.Save stores the version as a draft without publishing it.
                // AccessLevel.Edit makes the save check the current user's edit rights on the node.
                var savedContentLink = _contentRepository.Save(newVersion, EPiServer.DataAccess.SaveAction.Save, EPiServer.Security.AccessLevel.Edit);
                if (projectId.HasValue)
                {
                    // The saved version is reloaded from the link that Save returned, so the
                    // project item points at the version that was actually stored.
                    AddDraftToProject(projectId.Value, _contentRepository.Get<IContent>(savedContentLink));
                }

                translationItems.AddRange(copiedTranslationItems);

                result.Items.Add(new LanguageVersionItemResult
                {
                    ContentLink = content.ContentLink,
                    Name = newVersion.Name,
                    Language = targetCulture.Name,
                    ContentType = contentTypeName,
                    Status = LanguageCreationStatus.CreatedDraft
                });

                _logger.LogInformation("Created draft language branch '{Language}' for {ContentType} '{Name}' ({ContentLink})",
                    targetCulture.Name, contentTypeName, newVersion.Name, content.ContentLink);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create language branch '{Language}' for {ContentType} '{Name}' ({ContentLink})",
                    targetCulture.Name, contentTypeName, content.Name, content.ContentLink);
                result.Items.Add(new LanguageVersionItemResult
                {
                    ContentLink = content.ContentLink,
                    Name = content.Name,
                    Language = targetCulture.Name,
                    ContentType = contentTypeName,
                    Status = LanguageCreationStatus.Failed,
                    Reason = ex.Message
                });
            }
        }

        // Content areas are walked when either flag is set. TraverseLinkedContentArea then filters
        // each linked item by whether it is catalog content.
        if (includeLinkedContents || includeLinkedCatalogContents)
        {
            TraverseContentAreas(content, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
        }

        // Child pages are walked only for PageData nodes (see TraverseChildPages), and each child
        // goes through the same ProcessNode checks.
        if (includeChildPages)
        {
            TraverseChildPages(content, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
        }
    }

    /// <summary>
    /// Copies each writable, language-specific, non-metadata property from the master into the new
    /// draft and, when AI translation is on, queues the master's text for translation. Translation
    /// queuing reads the master values, not the copies. Returns without copying anything when the
    /// content type or either property collection is missing.
    /// </summary>
    private void CopyLanguageSpecificProperties(IContent masterContent, IContent targetContent, ContentType? contentType, List<TranslationWorkItem> translationItems, CultureInfo targetCulture, bool useAiTranslation, TranslationTone tone, int? projectId)
    {
        if (contentType == null || masterContent.Property == null || targetContent.Property == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(targetContent.Name) && !string.IsNullOrEmpty(masterContent.Name))
        {
            targetContent.Name = masterContent.Name;
        }

        if (useAiTranslation && !string.IsNullOrWhiteSpace(masterContent.Name))
        {
            // The content name is queued under the reserved path "$content-name", because the name
            // is not one of the properties walked below.
            translationItems.Add(new TranslationWorkItem(string.Empty, targetContent.ContentLink, targetCulture.Name, "$content-name", masterContent.Name, tone, projectId));
        }

        foreach (var targetProp in targetContent.Property.Where(property => property.IsLanguageSpecific && !property.IsMetaData && !property.IsReadOnly))
        {
            // The definition is matched by name without regard to case. When none matches,
            // hasSelectionFactory stays false.
            var definition = contentType.PropertyDefinitions.FirstOrDefault(definition => definition.Name.Equals(targetProp.Name, StringComparison.OrdinalIgnoreCase));
            var hasSelectionFactory = definition != null && HasSelectionFactory(masterContent, definition);
            var masterProp = masterContent.Property[targetProp.Name];
            _logger.LogInformation("AI translation property inspection: content type {ContentType}, runtime type {RuntimeType}, property {PropertyName}, language specific {LanguageSpecific}, metadata {Metadata}, read-only {ReadOnly}, selection factory {SelectionFactory}, CLR attributes {Attributes}",
                contentType.Name,
                masterContent.GetType().FullName,
                targetProp.Name,
                targetProp.IsLanguageSpecific,
                targetProp.IsMetaData,
                targetProp.IsReadOnly,
                hasSelectionFactory,
                GetPropertyAttributeNames(masterContent.GetType(), targetProp.Name));

            // A selection factory only blocks queuing: execution still goes on, the value is still
            // copied below, and the queue condition tests hasSelectionFactory again.
            if (hasSelectionFactory)
            {
                _logger.LogInformation("AI translation property skipped: {PropertyName}; selection factory detected", targetProp.Name);
            }

            if (masterProp == null)
            {
                _logger.LogInformation("AI translation property skipped: {PropertyName}; master property missing {MasterMissing}, target property missing {TargetMissing}, target read-only {TargetReadOnly}",
                    targetProp.Name,
                    masterProp == null,
                    false,
                    targetProp.IsReadOnly);
                continue;
            }

            // A null master value leaves the draft property untouched and queues nothing.
            if (masterProp.Value == null)
            {
                _logger.LogInformation("AI translation property skipped: {PropertyName}; value is null", targetProp.Name);
                continue;
            }

            // The value is passed through CloneMasterPropertyValue, so the draft receives a
            // writable list or clone where one can be made rather than the master's read-only
            // instance.
            targetProp.Value = CloneMasterPropertyValue(masterProp.Value);
            // Queued only when AI is on and the property is not a non-text property type, not the
            // catalog SeoUri, and not backed by a selection factory. Every other copied property
            // is logged as not queued.
            if (useAiTranslation && !IsNotTranslatable(targetProp) && !IsExcludedProperty(targetContent, targetProp) && !hasSelectionFactory)
            {
                QueueTranslatableValue(masterProp.Value, targetProp.Name, targetContent.ContentLink, targetCulture, translationItems, tone, projectId);
            }
            else
            {
                _logger.LogInformation("AI translation property not queued: {PropertyName}; value type {ValueType}, selection factory {SelectionFactory}",
                    targetProp.Name,
                    masterProp.Value.GetType().FullName,
                    hasSelectionFactory);
            }
        }

        // Visual Builder content keeps inline blocks in UnstructuredData, which is not among the
        // properties above, so its inline blocks are collected separately under the path
        // "UnstructuredData".
        if (useAiTranslation && masterContent is ExperienceData experienceData && experienceData.UnstructuredData != null)
        {
            CollectContentAreaInlineBlockTranslations(experienceData.UnstructuredData, "UnstructuredData", targetContent.ContentLink, targetCulture, translationItems, tone, projectId);
        }
    }

    /// <summary>
    /// Collects text from a block value's properties. ExperienceData adds its UnstructuredData
    /// inline blocks first. Any value that is not BlockData, or a block with no property
    /// collection, stops after that.
    /// </summary>
    private void CollectNestedBlockTranslations(object? value, string propertyPath, ContentReference contentLink, CultureInfo targetCulture, List<TranslationWorkItem> translationItems, TranslationTone tone, int? projectId)
    {
        if (value is ExperienceData experienceData && experienceData.UnstructuredData != null)
        {
            CollectContentAreaInlineBlockTranslations(experienceData.UnstructuredData, propertyPath + ".UnstructuredData", contentLink, targetCulture, translationItems, tone, projectId);
        }

        if (value is not BlockData block || block.Property == null)
        {
            return;
        }

        foreach (var nestedProp in block.Property)
        {
            var nestedValue = nestedProp.Value;
            var nestedPath = propertyPath + "." + nestedProp.Name;
            _logger.LogInformation("AI translation nested property inspection: block type {BlockType}, property {PropertyPath}, not translatable {NotTranslatable}, CLR attributes {Attributes}, value type {ValueType}",
                block.GetType().FullName,
                nestedPath,
                IsNotTranslatable(nestedProp),
                GetPropertyAttributeNames(block.GetType(), nestedProp.Name),
                nestedValue?.GetType().FullName ?? "<null>");

            if (nestedValue == null)
            {
                _logger.LogInformation("AI translation nested property skipped: {PropertyPath}; reason {Reason}", nestedPath, "value is null");
                continue;
            }

            // A nested content area is searched for inline blocks whatever its language-specific,
            // metadata or read-only flags are. Other nested values must pass those flags before
            // they are queued.
            if (nestedValue is ContentArea nestedContentArea)
            {
                CollectContentAreaInlineBlockTranslations(nestedContentArea, nestedPath, contentLink, targetCulture, translationItems, tone, projectId);
            }
            else if (nestedProp.IsLanguageSpecific && !nestedProp.IsMetaData && !nestedProp.IsReadOnly && !IsNotTranslatable(nestedProp))
            {
                // QueueTranslatableValue ends by calling back into this method, so a block nested
                // in a block is walked to any depth, and each level adds its property name to the
                // path.
                QueueTranslatableValue(nestedValue, nestedPath, contentLink, targetCulture, translationItems, tone, projectId);
            }
        }
    }

    /// <summary>
    /// Turns one value into work items, recursing by shape. Link items give Text and Title, content
    /// areas give their inline blocks, non-URL text becomes one item, enumerables recurse per
    /// element, and blocks recurse per property. For example, element 2 of a link collection
    /// property "Links" yields "Links[2].Text" and "Links[2].Title".
    /// </summary>
    private void QueueTranslatableValue(object? value, string propertyPath, ContentReference contentLink, CultureInfo targetCulture, List<TranslationWorkItem> translationItems, TranslationTone tone, int? projectId)
    {
        if (value is LinkItem linkItem)
        {
            QueueTranslatableValue(linkItem.Text, propertyPath + ".Text", contentLink, targetCulture, translationItems, tone, projectId);
            QueueTranslatableValue(linkItem.Title, propertyPath + ".Title", contentLink, targetCulture, translationItems, tone, projectId);
            return;
        }

        // A content area returns here, so its items are never enumerated as a plain collection
        // further down.
        if (value is ContentArea inlineContentArea)
        {
            CollectContentAreaInlineBlockTranslations(inlineContentArea, propertyPath, contentLink, targetCulture, translationItems, tone, projectId);
            return;
        }

        // Strings and XhtmlString markup pass this test. Text that IsUrl treats as a link is left
        // untranslated.
        if (TryGetTranslatableText(value, out var sourceText) && !IsUrl(sourceText))
        {
            // Skips an exact duplicate of content link, language, path and source text. Different
            // texts at the same path are still both queued.
            if (!translationItems.Any(item => item.ContentLink == contentLink && string.Equals(item.Language, targetCulture.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(item.PropertyName, propertyPath, StringComparison.Ordinal) && string.Equals(item.SourceText, sourceText, StringComparison.Ordinal)))
            {
                translationItems.Add(new TranslationWorkItem(string.Empty, contentLink, targetCulture.Name, propertyPath, sourceText, tone, projectId));
                _logger.LogInformation("AI translation property queued: {PropertyPath}", propertyPath);
            }
        }

        // string and XhtmlString are excluded because they are already handled as single texts
        // above and must not be walked as characters or fragments.
        if (value is IEnumerable enumerable && value is not string && value is not XhtmlString)
        {
            var index = 0;
            foreach (var item in enumerable)
            {
                QueueTranslatableValue(item, $"{propertyPath}[{index}]", contentLink, targetCulture, translationItems, tone, projectId);
                index++;
            }
        }

        // Called for every value that reaches this point. It does nothing unless the value is a
        // BlockData or an ExperienceData.
        CollectNestedBlockTranslations(value, propertyPath, contentLink, targetCulture, translationItems, tone, projectId);
    }

    /// <summary>
    /// Only inline blocks inside a content area give text. Items that refer to shared content are
    /// left to TraverseLinkedContentArea, which creates their own branches.
    /// </summary>
    private void CollectContentAreaInlineBlockTranslations(ContentArea contentArea, string propertyPath, ContentReference contentLink, CultureInfo targetCulture, List<TranslationWorkItem> translationItems, TranslationTone tone, int? projectId)
    {
        if (contentArea.Items == null)
        {
            return;
        }

        for (var index = 0; index < contentArea.Items.Count; index++)
        {
            var item = contentArea.Items[index];
            if (item.InlineBlock != null)
            {
                // The index in the path is the item's position in Items, so the second item of
                // "MainArea" becomes "MainArea[1].InlineBlock".
                var inlineBlockPath = $"{propertyPath}[{index}].InlineBlock";
                _logger.LogInformation("AI translation inline block discovered: {PropertyPath}; block type {BlockType}",
                    inlineBlockPath,
                    item.InlineBlock.GetType().FullName);
                CollectNestedBlockTranslations(item.InlineBlock, inlineBlockPath, contentLink, targetCulture, translationItems, tone, projectId);
            }
        }
    }

    /// <summary>
    /// Produces an editable copy of a master value in three ways. A ReadOnlyCollection&lt;T&gt;
    /// becomes a new List&lt;T&gt; of cloned items, keeping null items as null. A type with a true
    /// IsReadOnly and a parameterless CreateWritableClone uses that method. Any other value is
    /// cloned when it is ICloneable and otherwise returned as the same instance.
    /// </summary>
    private static object? CloneMasterPropertyValue(object value)
    {
        var valueType = value.GetType();
        if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(System.Collections.ObjectModel.ReadOnlyCollection<>))
        {
            var itemType = valueType.GetGenericArguments()[0];
            var listType = typeof(List<>).MakeGenericType(itemType);
            var list = (IList)Activator.CreateInstance(listType)!;

            foreach (var item in (IEnumerable)value)
            {
                list.Add(item == null ? null : CloneMasterPropertyValue(item));
            }

            return list;
        }

        // Both members are found through reflection by name, so any type with this pair is covered
        // without a shared interface. The clone is used only when IsReadOnly returns a bool that
        // is true.
        var isReadOnlyProperty = valueType.GetProperty("IsReadOnly");
        var createWritableCloneMethod = valueType.GetMethod("CreateWritableClone", Type.EmptyTypes);
        if (isReadOnlyProperty != null && createWritableCloneMethod != null && isReadOnlyProperty.GetValue(value) is bool isReadOnly && isReadOnly)
        {
            return createWritableCloneMethod.Invoke(value, null);
        }

        return value is ICloneable cloneable ? cloneable.Clone() : value;
    }

    /// <summary>
    /// Calls the content's parameterless CreateWritableClone through reflection. It throws when the
    /// method is missing or its result is not IContent; ProcessNode catches that as a Failed item.
    /// </summary>
    internal static IContent CreateWritableContentClone(IContent content)
    {
        var method = content.GetType().GetMethod("CreateWritableClone", Type.EmptyTypes)
            ?? throw new InvalidOperationException($"Content type '{content.GetType().FullName}' does not support writable cloning.");

        return method.Invoke(content, null) as IContent
            ?? throw new InvalidOperationException($"Content type '{content.GetType().FullName}' returned no writable clone.");
    }

    /// <summary>
    /// Entry overload used for the root link.
    /// </summary>
    private IContent GetMasterContentForCloning(ContentReference contentLink)
    {
        // AutoDetect follows the incoming request language, which may be a
        // target language. Resolve the loaded copy to its master culture
        // first, then read that copy explicitly.
        var anyVersion = _contentRepository.Get<IContent>(contentLink, LanguageSelector.AutoDetect());
        return GetMasterContentForCloning(contentLink, anyVersion);
    }

    /// <summary>
    /// Used for content-area children. The child is first loaded in the owner's master language and
    /// then resolved to the child's own master language by the overload below.
    /// </summary>
    private IContent GetMasterContentForCloning(ContentReference contentLink, string masterLanguageName)
    {
        var content = _contentRepository.Get<IContent>(contentLink, new LanguageSelector(masterLanguageName));
        return GetMasterContentForCloning(contentLink, content);
    }

    /// <summary>
    /// Content that is not localizable or has no master language is returned as loaded. Otherwise
    /// the master-language copy is read again, so the caller's copy is never used in a non-master
    /// language.
    /// </summary>
    private IContent GetMasterContentForCloning(ContentReference contentLink, IContent anyVersion)
    {
        if (anyVersion is not ILocalizable localizable || localizable.MasterLanguage == null)
        {
            return anyVersion;
        }

        var masterLanguage = localizable.MasterLanguage.Name;
        // The published master version is preferred. Its ContentLink points at that version, so
        // Get returns the published copy rather than a newer draft.
        var masterVersion = _contentVersionRepository.LoadPublished(contentLink, masterLanguage);
        if (masterVersion != null)
        {
            return _contentRepository.Get<IContent>(masterVersion.ContentLink);
        }

        // With no published master version, such as content that has never been published, the
        // master language is read through a language selector.
        return _contentRepository.Get<IContent>(contentLink, new LanguageSelector(masterLanguage));
    }

    /// <summary>
    /// Walks each top-level property of a node. Content areas have their linked items processed,
    /// and block-typed properties are searched for content areas nested inside them. The path built
    /// here is used only in log messages.
    /// </summary>
    private void TraverseContentAreas(IContent content, CultureInfo targetCulture, HashSet<Guid> visitedGuids, LanguageVersionCreationResult result, List<TranslationWorkItem> translationItems, bool includeLinkedContents, bool includeChildPages, bool includeLinkedCatalogContents, bool useAiTranslation, TranslationTone tone, int? projectId)
    {
        if (content.Property == null)
        {
            return;
        }

        foreach (var prop in content.Property)
        {
            if (prop.Value is ContentArea contentArea && contentArea.Items != null)
            {
                TraverseLinkedContentArea(contentArea, content.GetType().Name + "." + prop.Name, content, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
            }

            if (prop.Value is BlockData block)
            {
                TraverseNestedBlockContentAreas(block, content.GetType().Name + "." + prop.Name, content, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
            }
        }
    }

    /// <summary>
    /// Recurses through nested block properties of any depth, keeping ownerContent so that logging
    /// and the master-language lookup refer to the page or block that owns the property.
    /// </summary>
    private void TraverseNestedBlockContentAreas(BlockData block, string propertyPath, IContent ownerContent, CultureInfo targetCulture, HashSet<Guid> visitedGuids, LanguageVersionCreationResult result, List<TranslationWorkItem> translationItems, bool includeLinkedContents, bool includeChildPages, bool includeLinkedCatalogContents, bool useAiTranslation, TranslationTone tone, int? projectId)
    {
        if (block.Property == null)
        {
            return;
        }

        foreach (var nestedProp in block.Property)
        {
            var nestedPath = propertyPath + "." + nestedProp.Name;
            if (nestedProp.Value is ContentArea nestedContentArea)
            {
                TraverseLinkedContentArea(nestedContentArea, nestedPath, ownerContent, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
            }
            else if (nestedProp.Value is BlockData nestedBlock)
            {
                TraverseNestedBlockContentAreas(nestedBlock, nestedPath, ownerContent, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
            }
        }
    }

    /// <summary>
    /// Loads and processes the content linked from one content area. Items with an empty link,
    /// items already visited, and items that cannot be loaded are skipped without a result item.
    /// </summary>
    private void TraverseLinkedContentArea(
        ContentArea contentArea, string propertyPath, IContent ownerContent, CultureInfo targetCulture,
        HashSet<Guid> visitedGuids, LanguageVersionCreationResult result,
        List<TranslationWorkItem> translationItems,
        bool includeLinkedContents, bool includeChildPages, bool includeLinkedCatalogContents, bool useAiTranslation, TranslationTone tone, int? projectId)
    {
        if (contentArea.Items == null)
        {
            return;
        }

        _logger.LogInformation(
            "Traversing content area on {ContentLink}, property {PropertyName}, item count {ItemCount}, target language {Language}",
            ownerContent.ContentLink, propertyPath, contentArea.Items.Count, targetCulture.Name);

        for (var i = 0; i < contentArea.Items.Count; i++)
        {
            var item = contentArea.Items[i];
            if (ContentReference.IsNullOrEmpty(item.ContentLink))
            {
                continue;
            }

            // An early skip for a known GUID. Items with an empty GUID pass here, and ProcessNode
            // still deduplicates them once they are loaded.
            if (item.ContentGuid != Guid.Empty && visitedGuids.Contains(item.ContentGuid))
            {
                continue;
            }

            IContent? childContent = null;
            // Load failures are logged as warnings and leave childContent null, so one broken link
            // does not stop the other items in the area.
            try
            {
                var masterLanguage = GetMasterCulture(ownerContent).Name;
                childContent = GetMasterContentForCloning(item.ContentLink, masterLanguage);
                _logger.LogInformation(
                    "Loaded content area child {ChildContentLink} as master language {MasterLanguage} for target language {TargetLanguage}",
                    item.ContentLink, masterLanguage, targetCulture.Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load child content {ContentLink} for language version creation", item.ContentLink);
            }

            if (childContent == null)
            {
                _logger.LogInformation("Content area child {ChildContentLink} could not be loaded", item.ContentLink);
                continue;
            }

            var isCatalog = IsCommerceCatalogContent(childContent);
            // The child must be loaded before it can be filtered. With only catalog contents
            // included, non-catalog items are skipped; with only linked contents included, catalog
            // items are skipped.
            if (!includeLinkedContents && !isCatalog)
            {
                continue;
            }

            if (isCatalog && !includeLinkedCatalogContents)
            {
                continue;
            }

            ProcessNode(childContent, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
        }
    }

    /// <summary>
    /// Children are read as PageData, so only pages are visited. Each child is loaded in its own
    /// master language, and a failure is logged while its siblings go on.
    /// </summary>
    private void TraverseChildPages(IContent content, CultureInfo targetCulture, HashSet<Guid> visitedGuids, LanguageVersionCreationResult result, List<TranslationWorkItem> translationItems, bool includeLinkedContents, bool includeChildPages, bool includeLinkedCatalogContents, bool useAiTranslation, TranslationTone tone, int? projectId)
    {
        if (content is not PageData)
        {
            return;
        }

        var children = _contentRepository.GetChildren<PageData>(content.ContentLink);
        foreach (var child in children)
        {
            try
            {
                var childContent = GetMasterContentForCloning(child.ContentLink, child);
                ProcessNode(childContent, targetCulture, visitedGuids, result, translationItems, includeLinkedContents, includeChildPages, includeLinkedCatalogContents, useAiTranslation, tone, projectId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process child page {ContentLink} for language version creation", child.ContentLink);
            }
        }
    }

    private Project? ResolveProject(LanguageVersionCreationRequest request, IContent rootContent)
    {
        // Asking for a new project and naming an existing one together is rejected before anything
        // is saved.
        if (request.CreateNewProject && request.ProjectId.HasValue)
        {
            throw new InvalidOperationException("Choose an existing project or create a new project, not both.");
        }

        if (request.CreateNewProject)
        {
            // The name joins the root name, "-translations-" and the UTC time in yyyyMMdd_HHmmss
            // format with invariant culture, so repeated runs on the same root get different names
            // unless they fall in the same second.
            var project = new Project
            {
                Name = $"{rootContent.Name}-translations-{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}"
            };
            _projectRepository.Save(project);
            return project;
        }

        if (!request.ProjectId.HasValue)
        {
            return null;
        }

        var existingProject = _projectRepository.Get(request.ProjectId.Value);
        if (existingProject == null)
        {
            // An unknown project ID throws before any branch is created.
            throw new InvalidOperationException($"Project '{request.ProjectId.Value}' was not found.");
        }

        return existingProject;
    }

    private void AddDraftToProject(int projectId, IContent content)
    {
        ProjectItemHelper.SaveDraft(_projectRepository, projectId, content);
    }

    /// <summary>
    /// Lists the target cultures, always leaving out the master culture. With AllLanguages set or
    /// no languages requested, every enabled branch is used. Otherwise the requested codes are
    /// matched, case-insensitively, against each enabled branch's LanguageID or culture name. For
    /// example, a master of "en", a request of ["SV", "de"] and enabled branches en, sv and fi give
    /// just sv. Codes that are unknown or disabled are ignored without an error.
    /// </summary>
    private List<CultureInfo> ResolveTargetCultures(LanguageVersionCreationRequest request, CultureInfo masterCulture)
    {
        var enabledBranches = _languageBranchRepository.ListEnabled().ToList();

        if (request.AllLanguages || request.TargetLanguages == null || request.TargetLanguages.Count == 0)
        {
            return enabledBranches
                .Where(lb => !lb.Culture.Name.Equals(masterCulture.Name, StringComparison.OrdinalIgnoreCase))
                .Select(lb => lb.Culture)
                .ToList();
        }

        var targetLanguageSet = request.TargetLanguages.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return enabledBranches
            .Where(lb => targetLanguageSet.Contains(lb.LanguageID) || targetLanguageSet.Contains(lb.Culture.Name))
            .Where(lb => !lb.Culture.Name.Equals(masterCulture.Name, StringComparison.OrdinalIgnoreCase))
            .Select(lb => lb.Culture)
            .ToList();
    }

    /// <summary>
    /// When content gives no master language, "en" is returned, so callers always get a culture.
    /// </summary>
    private static CultureInfo GetMasterCulture(IContent content)
    {
        if (content is ILocalizable localizable && localizable.MasterLanguage != null)
        {
            return localizable.MasterLanguage;
        }

        return new CultureInfo("en");
    }

    /// <summary>
    /// Identified by content type name, compared without regard to case. If the type cannot be
    /// loaded, the name is null and the result is false.
    /// </summary>
    private bool IsSysRoot(IContent content)
    {
        var contentType = _contentTypeRepository.Load(content.ContentTypeID);
        return string.Equals(contentType?.Name, "SysRoot", StringComparison.OrdinalIgnoreCase);
    }

    private static CultureInfo? GetContentCulture(IContent content)
    {
        return content is ILocalizable localizable ? localizable.Language : null;
    }

    /// <summary>
    /// Returns true only for non-blank text. An XhtmlString yields its rendered HTML string, so the
    /// queued text includes markup.
    /// </summary>
    private static bool TryGetTranslatableText(object? value, out string text)
    {
        switch (value)
        {
            case string stringValue when !string.IsNullOrWhiteSpace(stringValue):
                text = stringValue;
                return true;
            case XhtmlString xhtmlValue when !string.IsNullOrWhiteSpace(xhtmlValue.ToHtmlString()):
                text = xhtmlValue.ToHtmlString();
                return true;
            default:
                text = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Property types whose values are selections, links, dates, identifiers, settings, files or
    /// other non-prose data are never queued, even when language-specific.
    /// </summary>
    private static bool IsNotTranslatable(PropertyData property)
    {
        return property is PropertyDropDownList
            or PropertyUrl
            or PropertyDate
            or PropertyGuid
            or PropertyAppSettings
            or PropertyAppSettingsMultiple
            or PropertyCheckBoxList
            or PropertyLanguage
            or PropertyTimeSpan
            or PropertyBlob
            or PropertySelector;
    }

    /// <summary>
    /// Catalog-provider content keeps SeoUri out of translation; the value is still copied to the
    /// draft.
    /// </summary>
    private static bool IsExcludedProperty(IContent content, PropertyData property)
    {
        return string.Equals(content.ContentLink.ProviderName, "CatalogContent", StringComparison.OrdinalIgnoreCase)
            && string.Equals(property.Name, "SeoUri", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasSelectionFactory(IContent content, PropertyDefinition propertyDefinition)
    {
        return HasSelectionFactory(content.GetType(), propertyDefinition.Name);
    }

    private static bool IsCommerceCatalogContent(IContent content)
    {
        for (var type = content.GetType(); type != null; type = type.BaseType)
        {
            if (string.Equals(type.FullName, CommerceCatalogContentBaseTypeName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the property declared on each class in the inheritance chain, then the same-named
    /// property on every implemented interface. Attributes are recognised by simple type name only,
    /// so any class named SelectOneAttribute or SelectManyAttribute counts.
    /// </summary>
    private static bool HasSelectionFactory(Type contentType, string propertyName)
    {
        for (var type = contentType; type != null; type = type.BaseType)
        {
            var property = type.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            if (HasSelectionAttribute(property))
            {
                return true;
            }
        }

        foreach (var interfaceType in contentType.GetInterfaces())
        {
            var property = interfaceType.GetProperty(propertyName);
            if (HasSelectionAttribute(property))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasSelectionAttribute(PropertyInfo? property)
    {
        if (property == null)
        {
            return false;
        }

        return property.GetCustomAttributes(inherit: true)
            .Any(attribute =>
            {
                var attributeTypeName = attribute.GetType().Name;
                return attributeTypeName.Equals("SelectOneAttribute", StringComparison.Ordinal)
                    || attributeTypeName.Equals("SelectManyAttribute", StringComparison.Ordinal);
            });
    }

    private static string GetPropertyAttributeNames(Type contentType, string propertyName)
    {
        var names = new List<string>();
        for (var type = contentType; type != null; type = type.BaseType)
        {
            var property = type.GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            if (property != null)
            {
                names.AddRange(property.GetCustomAttributes(inherit: true)
                    .Select(attribute => attribute.GetType().FullName ?? attribute.GetType().Name));
            }
        }

        foreach (var interfaceType in contentType.GetInterfaces())
        {
            var property = interfaceType.GetProperty(propertyName);
            if (property != null)
            {
                names.AddRange(property.GetCustomAttributes(inherit: true)
                    .Select(attribute => attribute.GetType().FullName ?? attribute.GetType().Name));
            }
        }

        return names.Count == 0 ? "<none>" : string.Join(", ", names.Distinct(StringComparer.Ordinal));
    }

    private static bool IsUrl(string text)
    {
        if (Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var trimmed = text.TrimStart();
        return trimmed.StartsWith("/", StringComparison.Ordinal)
            || trimmed.StartsWith("~/", StringComparison.Ordinal)
            || trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
    }
}
