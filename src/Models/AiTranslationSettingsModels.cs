/*
 * Settings shown on the admin page, the runtime view of them that the services read, and the
 * records kept in the dynamic data stores.
 */
using System.ComponentModel.DataAnnotations;

namespace Cheapskate.AITranslator.Models;

/// <summary>
/// Bound from the admin form; AvailableProviders only feeds the provider choice shown on the page.
/// </summary>
public sealed class AiTranslationSettingsPageModel
{
    public bool Enabled { get; set; }

    /// <summary>Empty means no provider; the form posts it as an empty string.</summary>
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    public string? ProviderId { get; set; } = string.Empty;

    /// <summary>
    /// With this off, the job processor sends each item in its own request. With it on, items share
    /// requests, up to the smaller token limit of chat-completion settings.
    /// </summary>
    public bool ConserveApiCalls { get; set; }

    public List<AiTranslationProviderConfigurationModel> ProviderConfigurations { get; set; } = [];

    public List<AiTranslationProviderOption> AvailableProviders { get; set; } = [];
}

/// <summary>
/// A single flat shape serves every provider kind. Fields a provider does not use stay null, and
/// IAiTranslationProvider.CreateSettings and ToConfiguration convert between this model and the
/// typed settings.
/// </summary>
public sealed class AiTranslationProviderConfigurationModel
{
    public string ProviderId { get; set; } = string.Empty;

    public string? ApiKey { get; set; }

    public string? AzureRegion { get; set; }

    public string? Endpoint { get; set; }

    public string? Model { get; set; }

    public int? MaxInputTokens { get; set; }

    public int? MaxOutputTokens { get; set; }
}

/// <summary>
/// Id is the value stored as ProviderId, for example "gemini" or "groq".
/// </summary>
public sealed record AiTranslationProviderOption(string Id, string LocalizationKey);

/// <summary>
/// The job processor throws when Enabled or IsConfigured is false, before it touches the job.
/// </summary>
public sealed class AiTranslationRuntimeSettings
{
    public bool Enabled { get; set; }

    public string ProviderId { get; set; } = string.Empty;

    public bool ConserveApiCalls { get; set; }

    public bool IsConfigured { get; set; }

    public AiTranslationProviderSettings? ProviderSettings { get; set; }
}

/// <summary>
/// Holds no provider details; these are stored separately, one AiTranslationProviderSettingsRecord
/// per ProviderId, as JSON.
/// </summary>
public sealed class AiTranslationSettingsRecord
{
    public bool Enabled { get; set; }

    public string ProviderId { get; set; } = string.Empty;

    public bool ConserveApiCalls { get; set; }
}

public sealed class AiTranslationProviderSettingsRecord
{
    public string ProviderId { get; set; } = string.Empty;

    public string SettingsJson { get; set; } = string.Empty;
}

public abstract class AiTranslationProviderSettings
{
    public string ApiKey { get; set; } = string.Empty;
}

public class ChatCompletionProviderSettings : AiTranslationProviderSettings
{
    public string Endpoint { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// With ConserveApiCalls, a batch stays within the smaller of MaxInputTokens and
    /// MaxOutputTokens, counting length/4+1 tokens per item. For example, with limits of 1000 and
    /// 500, a 399-character text counts 100 tokens, so five such items fit in one batch and a sixth
    /// starts a new batch.
    /// </summary>
    public int? MaxInputTokens { get; set; }

    /// <summary>
    /// The chat-completion client also sends this as max_tokens when it is set.
    /// </summary>
    public int? MaxOutputTokens { get; set; }
}

public sealed class AzureTranslatorProviderSettings : AiTranslationProviderSettings
{
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>
    /// Sent as the Ocp-Apim-Subscription-Region header only when not blank.
    /// </summary>
    public string AzureRegion { get; set; } = string.Empty;
}

public sealed class DeepLProviderSettings : AiTranslationProviderSettings
{
    public string Endpoint { get; set; } = string.Empty;
}
