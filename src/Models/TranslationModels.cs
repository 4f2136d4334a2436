/*
 * Translation work items, job states and the results of creating language versions.
 */
using EPiServer.Core;

namespace Cheapskate.AITranslator.Models;

/// <summary>
/// PropertyName can be a path such as "Links[2].Text" or "MainArea[1].InlineBlock.Heading", or the
/// reserved "$content-name". When ProjectId is set, the saved draft is also added to that project.
/// </summary>
public sealed record TranslationWorkItem(
    string JobId,
    ContentReference ContentLink,
    string Language,
    string PropertyName,
    string SourceText,
    TranslationTone Tone,
    int? ProjectId)
{
    /// <summary>
    /// Identifies the item in a batch: providers return each translation under this key and the
    /// job processor matches results back by it.
    /// </summary>
    public string Key => $"{ContentLink}|{Language}|{PropertyName}";
}

/// <summary>
/// Only the chat-completion providers send the tone, as its name; the Azure and DeepL requests
/// carry no tone.
/// </summary>
public enum TranslationTone
{
    Neutral,
    Formal,
    Informal
}

/// <summary>
/// The job processor sets Running when a run starts (clearing any earlier Error) and Completed
/// after every draft is saved.
/// </summary>
public enum TranslationJobState
{
    Queued,
    Running,
    Completed,
    Failed
}

public sealed class TranslationJobStatus
{
    public string JobId { get; set; } = string.Empty;

    public TranslationJobState State { get; set; }

    public int Total { get; set; }

    public int Translated { get; set; }

    public int Completed { get; set; }

    public string? Error { get; set; }
}

public sealed class LanguageVersionCreationRequest
{
    /// <summary>
    /// Defaults to EmptyReference rather than null.
    /// </summary>
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public List<string>? TargetLanguages { get; set; }

    public bool AllLanguages { get; set; }

    public bool IncludeLinkedContents { get; set; }

    public bool IncludeChildPages { get; set; }

    public bool IncludeLinkedCatalogContents { get; set; }

    public bool UseAiTranslation { get; set; }

    public TranslationTone Tone { get; set; }

    public int? ProjectId { get; set; }

    public bool CreateNewProject { get; set; }
}

public sealed class LanguageVersionCreationResult
{
    public List<LanguageVersionItemResult> Items { get; set; } = [];

    public int? ProjectId { get; set; }

    public string? ProjectName { get; set; }

    /// <summary>
    /// Each id can be polled at jobs/{jobId} on the language-versions controller.
    /// </summary>
    public List<string> TranslationJobIds { get; set; } = [];
}

public sealed class LanguageVersionItemResult
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public string Name { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public LanguageCreationStatus Status { get; set; }

    public string? Reason { get; set; }
}

/// <summary>
/// Reported per content item and language in LanguageVersionCreationResult.Items, with Reason for
/// the detail.
/// </summary>
public enum LanguageCreationStatus
{
    CreatedDraft,
    SkippedAlreadyExists,
    SkippedCatalogContent,
    Failed
}

/// <summary>
/// The body that the options endpoint returns for one content item.
/// </summary>
public sealed class ContentLanguageOptionsResult
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public string ContentName { get; set; } = string.Empty;

    public string MasterLanguage { get; set; } = string.Empty;

    public List<LanguageOptionDto> Languages { get; set; } = [];

    public bool AiTranslationConfigured { get; set; }

    public List<ProjectOptionDto> Projects { get; set; } = [];
}

public sealed class LanguageOptionDto
{
    public string LanguageId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public bool ExistsOnContent { get; set; }

    public bool IsMasterLanguage { get; set; }
}

public sealed class ProjectOptionDto
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
