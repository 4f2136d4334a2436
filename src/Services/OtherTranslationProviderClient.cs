/*
 * Any other OpenAI-compatible chat-completion service. It has no default endpoint or model, so it
 * counts as configured only once both are given.
 */
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

public sealed class OtherTranslationProviderClient : ChatCompletionTranslationProviderClient
{
    public OtherTranslationProviderClient(IHttpClientFactory httpClientFactory)
        : base(httpClientFactory)
    {
    }

    public override string Id => "other";

    public override string LocalizationKey => "/plugins/cheapskateaitranslator/providers/other";

    public override ChatCompletionProviderSettings CreateDefaultSettings() => new();
}
