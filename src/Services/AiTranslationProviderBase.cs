/*
 * Converts between stored provider configuration, JSON text and typed provider settings, and gives
 * non-generic callers a typed path into one provider. CreateSettings fills defaults from a
 * configuration record and ToConfiguration copies typed settings back into one. The settings class
 * chosen by TSettings decides which extra fields are copied, such as the endpoint, model, token
 * limits or region. Non-generic entry points pass their settings through RequireSettings before
 * they reach the typed abstract members. IsConfigured is the exception: it returns false on a type
 * mismatch instead of throwing.
 */
using System.Text.Json;
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

public abstract class AiTranslationProviderBase<TSettings> : IAiTranslationProvider<TSettings>
    where TSettings : AiTranslationProviderSettings
{
    public abstract string Id { get; }
    public abstract string LocalizationKey { get; }
    /// <summary>
    /// Tests the type parameter rather than any instance, so it is true whenever TSettings is
    /// ChatCompletionProviderSettings or derives from it.
    /// </summary>
    public bool UsesChatCompletionApi => typeof(ChatCompletionProviderSettings).IsAssignableFrom(typeof(TSettings));

    /// <summary>
    /// Explicit interface members return the typed result widened to the base settings type, so
    /// callers holding only the non-generic interface can use this provider.
    /// </summary>
    AiTranslationProviderSettings IAiTranslationProvider.CreateDefaultSettings()
    {
        return CreateDefaultSettings();
    }

    AiTranslationProviderSettings IAiTranslationProvider.CreateSettings(
        AiTranslationProviderConfigurationModel configuration)
    {
        return CreateSettings(configuration);
    }

    public TSettings CreateSettings(AiTranslationProviderConfigurationModel configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The comparison is ordinal and case-sensitive, so an identifier that differs from Id only
        // by letter case is rejected.
        if (!string.Equals(configuration.ProviderId, Id, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Provider settings for '{configuration.ProviderId}' cannot be used by '{Id}'.");
        }

        // Starting from the provider defaults lets fields that the configuration leaves empty keep
        // their default values.
        var settings = CreateDefaultSettings();
        // A missing key becomes an empty string, which IsConfigured later reports as not
        // configured.
        settings.ApiKey = configuration.ApiKey?.Trim() ?? string.Empty;
        switch (settings)
        {
            case ChatCompletionProviderSettings chatCompletion:
                chatCompletion.Endpoint = UseConfiguredEndpoint(chatCompletion.Endpoint, configuration.Endpoint);
                // Only a null model keeps the default; a whitespace-only model trims to an empty
                // string, which then fails IsConfigured.
                chatCompletion.Model = configuration.Model?.Trim() ?? chatCompletion.Model;
                // Token limits are copied as they are, with no fallback to the defaults.
                chatCompletion.MaxInputTokens = configuration.MaxInputTokens;
                chatCompletion.MaxOutputTokens = configuration.MaxOutputTokens;
                break;
            case AzureTranslatorProviderSettings azure:
                azure.AzureRegion = configuration.AzureRegion?.Trim() ?? string.Empty;
                azure.Endpoint = UseConfiguredEndpoint(azure.Endpoint, configuration.Endpoint);
                break;
            case DeepLProviderSettings deepL:
                deepL.Endpoint = UseConfiguredEndpoint(deepL.Endpoint, configuration.Endpoint);
                break;
        }

        return settings;
    }

    public AiTranslationProviderConfigurationModel ToConfiguration(AiTranslationProviderSettings settings)
    {
        var typedSettings = RequireSettings(settings);
        var configuration = new AiTranslationProviderConfigurationModel
        {
            ProviderId = Id,
            ApiKey = typedSettings.ApiKey
        };
        switch (typedSettings)
        {
            case ChatCompletionProviderSettings chatCompletion:
                configuration.Endpoint = chatCompletion.Endpoint;
                configuration.Model = chatCompletion.Model;
                configuration.MaxInputTokens = chatCompletion.MaxInputTokens;
                configuration.MaxOutputTokens = chatCompletion.MaxOutputTokens;
                break;
            case AzureTranslatorProviderSettings azure:
                configuration.Endpoint = azure.Endpoint;
                configuration.AzureRegion = azure.AzureRegion;
                break;
            case DeepLProviderSettings deepL:
                configuration.Endpoint = deepL.Endpoint;
                break;
        }

        return configuration;
    }

    private static string UseConfiguredEndpoint(string defaultEndpoint, string? configuredEndpoint)
    {
        // A configured value of "  x  " becomes "x", while null, empty or all-space values keep
        // the default endpoint.
        return string.IsNullOrWhiteSpace(configuredEndpoint) ? defaultEndpoint : configuredEndpoint.Trim();
    }

    public abstract TSettings CreateDefaultSettings();

    public AiTranslationProviderSettings DeserializeSettings(string settingsJson)
    {
        return DeserializeTypedSettings(settingsJson);
    }

    public TSettings DeserializeTypedSettings(string settingsJson)
    {
        // A JSON literal null deserializes to null and is rejected below. Malformed JSON makes the
        // serializer throw its own exception instead.
        var settings = JsonSerializer.Deserialize<TSettings>(settingsJson);
        if (settings == null)
        {
            throw new InvalidOperationException($"Could not deserialize settings for provider '{Id}'.");
        }

        return settings;
    }

    public string SerializeSettings(AiTranslationProviderSettings settings)
    {
        // The settings are serialized as the TSettings type, which matches the type
        // DeserializeTypedSettings reads back.
        return JsonSerializer.Serialize(RequireSettings(settings));
    }

    public bool IsConfigured(AiTranslationProviderSettings settings)
    {
        // A settings object of the wrong type counts as not configured here rather than throwing.
        if (settings is not TSettings typedSettings || string.IsNullOrWhiteSpace(typedSettings.ApiKey))
        {
            return false;
        }

        // Settings types outside the three listed branches are never reported as configured.
        return typedSettings switch
        {
            ChatCompletionProviderSettings chatCompletion =>
                !string.IsNullOrWhiteSpace(chatCompletion.Endpoint) &&
                !string.IsNullOrWhiteSpace(chatCompletion.Model),
            AzureTranslatorProviderSettings azure =>
                !string.IsNullOrWhiteSpace(azure.Endpoint),
            DeepLProviderSettings deepL =>
                !string.IsNullOrWhiteSpace(deepL.Endpoint),
            _ => false
        };
    }

    public Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        AiTranslationProviderSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Once RequireSettings has narrowed the settings to TSettings, overload resolution picks
        // the abstract typed overload below.
        return TranslateAsync(batch, RequireSettings(settings), cancellationToken);
    }

    public abstract Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        TSettings settings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every non-generic entry point except IsConfigured goes through this check. It names the
    /// actual runtime type of the settings in its exception.
    /// </summary>
    protected TSettings RequireSettings(AiTranslationProviderSettings settings)
    {
        if (settings is not TSettings typedSettings)
        {
            throw new InvalidOperationException(
                $"Provider '{Id}' received incompatible settings '{settings.GetType().Name}'.");
        }

        return typedSettings;
    }
}
