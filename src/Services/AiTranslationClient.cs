/*
 * Sends a batch of work items to the translation provider whose Id matches the settings'
 * ProviderId. It indexes the injected providers once at construction and then only looks them up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services
{
    public sealed class AiTranslationClient : IAiTranslationClient
    {
        private readonly IReadOnlyDictionary<string, IAiTranslationProvider> _providers;

        public AiTranslationClient(IEnumerable<IAiTranslationProvider> providers)
        {
            // Ids are compared case-sensitively. Two providers with the same Id make ToDictionary
            // throw, so construction fails.
            _providers = providers.ToDictionary(provider => provider.Id, StringComparer.Ordinal);
        }

        public Task<IReadOnlyDictionary<string, string>> TranslateAsync(
            IReadOnlyList<TranslationWorkItem> batch,
            AiTranslationRuntimeSettings settings,
            CancellationToken cancellationToken = default)
        {
            // An empty batch returns an empty result before the provider lookup, so an unknown
            // provider or missing settings go unnoticed here.
            if (batch.Count == 0)
                return Task.FromResult<IReadOnlyDictionary<string, string>>(
                    new Dictionary<string, string>());
            if (!_providers.TryGetValue(settings.ProviderId, out IAiTranslationProvider? provider))
                throw new InvalidOperationException($"No translation provider is registered for '{settings.ProviderId}'.");
            if (settings.ProviderSettings is null)
                throw new InvalidOperationException($"Provider settings for '{settings.ProviderId}' are missing.");

            return provider.TranslateAsync(batch, settings.ProviderSettings, cancellationToken);
        }
    }
}
