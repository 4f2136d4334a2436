/*
 * Google Gemini through its OpenAI-compatible chat-completion endpoint.
 */
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

/// <summary>
/// Only the id, localization key and defaults are added here. The request and the parsing of the
/// answer come from ChatCompletionTranslationProviderClient, which posts to chat/completions under
/// Endpoint.
/// </summary>
public sealed class GeminiTranslationProviderClient : ChatCompletionTranslationProviderClient
{
    public GeminiTranslationProviderClient(IHttpClientFactory httpClientFactory)
        : base(httpClientFactory)
    {
    }

    public override string Id => "gemini";

    public override string LocalizationKey => "/plugins/cheapskateaitranslator/providers/gemini";

    /// <summary>
    /// ApiKey stays empty in the defaults; only Endpoint and Model are filled.
    /// </summary>
    public override ChatCompletionProviderSettings CreateDefaultSettings() => new()
    {
        Endpoint = "https://generativelanguage.googleapis.com/v1beta/openai",
        Model = "gemini-2.5-flash"
    };
}
