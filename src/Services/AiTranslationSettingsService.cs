/*
 * Keeps the translation on/off switch, the selected provider and the conserve-API-calls flag, plus
 * one settings record per provider, in EPiServer dynamic data stores. Each provider serializes its
 * own settings. The API key is encrypted before saving and decrypted after loading. Every public
 * method works on the stores under an instance lock. Each save deletes and recreates a whole store
 * instead of updating rows. Whenever the v3 provider store is missing, older stores are deleted
 * and the settings reset to disabled with no provider.
 */
using Cheapskate.AITranslator.Models;
using EPiServer.Data.Dynamic;

namespace Cheapskate.AITranslator.Services;

public sealed class AiTranslationSettingsService : IAiTranslationSettingsService
{
    /// <summary>
    /// Of these names, only Settings.v2 and ProviderSettings.v3 are read or written; the other
    /// three are only ever deleted, during retirement.
    /// </summary>
    private const string LegacySettingsStoreName = "Cheapskate.AITranslator.Settings";
    private const string LegacyProviderConfigurationsStoreName = "Cheapskate.AITranslator.ProviderConfigurations";
    private const string SettingsStoreName = "Cheapskate.AITranslator.Settings.v2";
    private const string PreviousProviderSettingsStoreName = "Cheapskate.AITranslator.ProviderSettings.v2";
    private const string ProviderSettingsStoreName = "Cheapskate.AITranslator.ProviderSettings.v3";

    private readonly IReadOnlyDictionary<string, IAiTranslationProvider> _providers;
    private readonly AiTranslationApiKeyProtector _apiKeyProtector;
    private readonly object _sync = new();

    public AiTranslationSettingsService(
        IEnumerable<IAiTranslationProvider> providers,
        AiTranslationApiKeyProtector apiKeyProtector)
    {
        // Provider IDs are compared case-sensitively. Two providers with the same Id make
        // ToDictionary throw here.
        _providers = providers.ToDictionary(
            provider => provider.Id,
            StringComparer.Ordinal);
        _apiKeyProtector = apiKeyProtector;
    }

    public AiTranslationRuntimeSettings Get()
    {
        lock (_sync)
        {
            return GetCore();
        }
    }

    public AiTranslationSettingsPageModel GetSettingsPage()
    {
        lock (_sync)
        {
            var current = GetCore();
            var configurations = GetProviderConfigurations();
            // A selection only counts if its provider has a saved configuration. Otherwise the
            // page shows disabled and no provider, even if the stored record says enabled.
            var selectedProviderConfigured = configurations.Any(
                configuration => configuration.ProviderId == current.ProviderId);

            return new AiTranslationSettingsPageModel
            {
                Enabled = current.Enabled && selectedProviderConfigured,
                ProviderId = selectedProviderConfigured ? current.ProviderId : string.Empty,
                ConserveApiCalls = current.ConserveApiCalls,
                ProviderConfigurations = configurations,
                AvailableProviders = _providers.Values
                    .Select(provider => new AiTranslationProviderOption(
                        provider.Id,
                        provider.LocalizationKey))
                    .ToList()
            };
        }
    }

    public void Save(AiTranslationSettingsPageModel settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_sync)
        {
            // A named provider must be registered and already configured. An empty provider is
            // accepted only while disabled. For example, Enabled with ProviderId "" throws, but
            // Disabled with "" saves.
            if (!string.IsNullOrEmpty(settings.ProviderId))
            {
                if (!_providers.ContainsKey(settings.ProviderId))
                {
                    throw new InvalidOperationException(
                        $"Unknown AI translation provider '{settings.ProviderId}'.");
                }

                var providerConfigurations = LoadProviderSettings();
                var configurationExists = providerConfigurations.Any(
                    configuration => configuration.ProviderId == settings.ProviderId);
                if (!configurationExists)
                {
                    throw new InvalidOperationException(
                        $"AI translation provider '{settings.ProviderId}' has no saved configuration.");
                }
            }
            else if (settings.Enabled)
            {
                throw new InvalidOperationException(
                    "AI translation cannot be enabled without a selected provider.");
            }

            SaveSettings(new AiTranslationSettingsRecord
            {
                Enabled = settings.Enabled,
                ProviderId = settings.ProviderId,
                ConserveApiCalls = settings.ConserveApiCalls
            });
        }
    }

    public void SaveProviderConfiguration(AiTranslationProviderConfigurationModel configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        if (string.IsNullOrWhiteSpace(configuration.ProviderId) ||
            !_providers.TryGetValue(configuration.ProviderId, out var provider))
        {
            throw new InvalidOperationException(
                $"Unknown AI translation provider '{configuration.ProviderId}'.");
        }

        // Building and encrypting the settings happens outside the lock; only reading and
        // rewriting the list is locked.
        var settings = provider.CreateSettings(configuration);
        settings.ApiKey = _apiKeyProtector.Encrypt(settings.ApiKey);
        var record = new AiTranslationProviderSettingsRecord
        {
            ProviderId = provider.Id,
            SettingsJson = provider.SerializeSettings(settings)
        };

        lock (_sync)
        {
            var configurations = LoadProviderSettings();
            // An existing entry for the provider is replaced, so the list keeps at most one record
            // per provider.
            var existingIndex = configurations.FindIndex(
                item => item.ProviderId == provider.Id);
            if (existingIndex < 0)
            {
                configurations.Add(record);
            }
            else
            {
                configurations[existingIndex] = record;
            }

            SaveProviderSettings(configurations);
        }
    }

    public void DeleteProviderConfiguration(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            throw new InvalidOperationException("A provider ID is required.");
        }

        lock (_sync)
        {
            var configurations = LoadProviderSettings();
            // If nothing was removed, the method returns without rewriting the store or touching
            // the selection.
            if (configurations.RemoveAll(configuration => configuration.ProviderId == providerId) == 0)
            {
                return;
            }

            SaveProviderSettings(configurations);

            var current = LoadSettings();
            // Removing the selected provider also disables translation and clears the selection,
            // but keeps ConserveApiCalls.
            if (current?.ProviderId == providerId)
            {
                SaveSettings(new AiTranslationSettingsRecord
                {
                    Enabled = false,
                    ProviderId = string.Empty,
                    ConserveApiCalls = current.ConserveApiCalls
                });
            }
        }
    }

    private AiTranslationRuntimeSettings GetCore()
    {
        // Provider settings are loaded first. If that creates the v3 store, the retirement has
        // already rewritten the settings record before LoadSettings reads it.
        var configurations = LoadProviderSettings();
        var current = LoadSettings() ?? new AiTranslationSettingsRecord();
        var selected = configurations.FirstOrDefault(
            configuration => configuration.ProviderId == current.ProviderId);
        AiTranslationProviderSettings? settings = null;
        var isConfigured = false;
        // ProviderSettings stays null and IsConfigured stays false when the selected provider has
        // no saved record or is no longer registered.
        if (selected is not null &&
            _providers.TryGetValue(current.ProviderId, out var provider))
        {
            settings = DeserializeDecryptedSettings(provider, selected);
            isConfigured = provider.IsConfigured(settings);
        }

        return new AiTranslationRuntimeSettings
        {
            Enabled = current.Enabled,
            ProviderId = current.ProviderId,
            ConserveApiCalls = current.ConserveApiCalls,
            IsConfigured = isConfigured,
            ProviderSettings = settings
        };
    }

    private List<AiTranslationProviderConfigurationModel> GetProviderConfigurations()
    {
        var configurations = new List<AiTranslationProviderConfigurationModel>();
        foreach (var record in LoadProviderSettings())
        {
            if (!_providers.TryGetValue(record.ProviderId, out var provider))
            {
                // Records for providers that are no longer registered are skipped rather than
                // failing the whole page.
                continue;
            }

            var settings = DeserializeDecryptedSettings(provider, record);
            configurations.Add(provider.ToConfiguration(settings));
        }

        return configurations;
    }

    private AiTranslationProviderSettings DeserializeDecryptedSettings(
        IAiTranslationProvider provider,
        AiTranslationProviderSettingsRecord record)
    {
        var settings = provider.DeserializeSettings(record.SettingsJson);
        settings.ApiKey = _apiKeyProtector.Decrypt(settings.ApiKey);
        return settings;
    }

    /// <summary>
    /// Never creates the store. It returns null when the store is missing or empty, and reads only
    /// the first record.
    /// </summary>
    private static AiTranslationSettingsRecord? LoadSettings()
    {
        var store = DynamicDataStoreFactory.Instance.GetStore(SettingsStoreName);
        return store?.LoadAll<AiTranslationSettingsRecord>().FirstOrDefault();
    }

    private List<AiTranslationProviderSettingsRecord> LoadProviderSettings()
    {
        var factory = DynamicDataStoreFactory.Instance;
        var store = factory.GetStore(ProviderSettingsStoreName);
        if (store is null)
        {
            // A missing v3 store triggers retirement before it is created, so that step happens
            // once per missing store.
            RetireUnencryptedProviderSettings(factory);
            store = factory.CreateStore(
                ProviderSettingsStoreName,
                typeof(AiTranslationProviderSettingsRecord));
        }

        return store.LoadAll<AiTranslationProviderSettingsRecord>().ToList();
    }

    private static void RetireUnencryptedProviderSettings(DynamicDataStoreFactory factory)
    {
        var current = LoadSettings();
        factory.DeleteStore(PreviousProviderSettingsStoreName, throwOnError: true);
        factory.DeleteStore(LegacyProviderConfigurationsStoreName, throwOnError: true);
        factory.DeleteStore(LegacySettingsStoreName, throwOnError: true);

        // Without an earlier settings record, ConserveApiCalls defaults to true.
        SaveSettings(new AiTranslationSettingsRecord
        {
            Enabled = false,
            ProviderId = string.Empty,
            ConserveApiCalls = current?.ConserveApiCalls ?? true
        });
    }

    private static void SaveSettings(AiTranslationSettingsRecord settings)
    {
        var factory = DynamicDataStoreFactory.Instance;
        // Recreating the store leaves exactly one record, the one LoadSettings reads with
        // FirstOrDefault.
        factory.DeleteStore(SettingsStoreName, throwOnError: true);
        var store = factory.CreateStore(
            SettingsStoreName,
            typeof(AiTranslationSettingsRecord));
        store.Save(settings);
    }

    private static void SaveProviderSettings(
        IEnumerable<AiTranslationProviderSettingsRecord> configurations)
    {
        var factory = DynamicDataStoreFactory.Instance;
        // The caller passes the complete list, because the store is emptied and refilled from it.
        factory.DeleteStore(ProviderSettingsStoreName, throwOnError: true);
        var store = factory.CreateStore(
            ProviderSettingsStoreName,
            typeof(AiTranslationProviderSettingsRecord));

        foreach (var configuration in configurations)
        {
            store.Save(configuration);
        }
    }
}
