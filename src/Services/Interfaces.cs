/*
 * Service contracts that the controllers, the job code and the registrations use.
 */
using Cheapskate.AITranslator.Models;
using EPiServer.Core;

namespace Cheapskate.AITranslator.Services;

/// <summary>
/// Id is the value saved as ProviderId in the settings records and matched against the selected
/// provider.
/// </summary>
public interface IAiTranslationProvider
{
    string Id { get; }

    string LocalizationKey { get; }

    AiTranslationProviderSettings CreateDefaultSettings();

    /// <summary>
    /// CreateSettings and ToConfiguration convert between the flat form model and the typed
    /// settings, in opposite directions.
    /// </summary>
    AiTranslationProviderSettings CreateSettings(AiTranslationProviderConfigurationModel configuration);

    AiTranslationProviderConfigurationModel ToConfiguration(AiTranslationProviderSettings settings);

    /// <summary>
    /// The JSON round-trips through AiTranslationProviderSettingsRecord.SettingsJson.
    /// </summary>
    AiTranslationProviderSettings DeserializeSettings(string settingsJson);

    string SerializeSettings(AiTranslationProviderSettings settings);

    bool IsConfigured(AiTranslationProviderSettings settings);

    /// <summary>
    /// The result is keyed by TranslationWorkItem.Key. The job processor counts any item whose key
    /// is missing as untranslated and fails the job once every batch has run.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        AiTranslationProviderSettings settings,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The new members hide the base ones, so callers that know the settings type get it without a
/// cast.
/// </summary>
public interface IAiTranslationProvider<TSettings> : IAiTranslationProvider
    where TSettings : AiTranslationProviderSettings
{
    new TSettings CreateDefaultSettings();

    new TSettings CreateSettings(AiTranslationProviderConfigurationModel configuration);
}

/// <summary>
/// Takes the runtime settings rather than provider settings; these carry both ProviderId and
/// ProviderSettings.
/// </summary>
public interface IAiTranslationClient
{
    Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        AiTranslationRuntimeSettings settings,
        CancellationToken cancellationToken = default);
}

public interface IAiTranslationSettingsService
{
    AiTranslationRuntimeSettings Get();

    AiTranslationSettingsPageModel GetSettingsPage();

    void Save(AiTranslationSettingsPageModel settings);

    void SaveProviderConfiguration(AiTranslationProviderConfigurationModel configuration);

    void DeleteProviderConfiguration(string providerId);
}

public interface ITranslationJobQueue
{
    /// <summary>
    /// Returns the job id. pageId and both languages are what
    /// AiTranslationJobProcessor.ExecuteAsync receives alongside it.
    /// </summary>
    string Enqueue(
        IReadOnlyCollection<TranslationWorkItem> items,
        string pageId,
        string sourceLanguage,
        string targetLanguage);

    /// <summary>
    /// Returns null for an unknown id, which the controller turns into 404.
    /// </summary>
    TranslationJobStatus? GetStatus(string jobId);
}

public interface ILanguageVersionCreationService
{
    /// <summary>
    /// The options endpoint calls this before GetLanguageOptions and answers 400 when it returns
    /// false.
    /// </summary>
    bool IsContentLocalizable(ContentReference contentLink);

    ContentLanguageOptionsResult GetLanguageOptions(ContentReference contentLink);

    Task<LanguageVersionCreationResult> CreateLanguageVersionsAsync(
        LanguageVersionCreationRequest request,
        CancellationToken cancellationToken = default);
}
