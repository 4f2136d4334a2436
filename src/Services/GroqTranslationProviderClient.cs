/*
 * Groq through its OpenAI-compatible chat-completion endpoint.
 */
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

/// <summary>
/// Like the Gemini client, it supplies only id, key and defaults; the chat-completion base does the
/// rest.
/// </summary>
public sealed class GroqTranslationProviderClient : ChatCompletionTranslationProviderClient
{
    public GroqTranslationProviderClient(IHttpClientFactory httpClientFactory)
        : base(httpClientFactory)
    {
    }

    public override string Id => "groq";

    public override string LocalizationKey => "/plugins/cheapskateaitranslator/providers/groq";

    /// <summary>
    /// The endpoint already ends in /v1, because the base appends only chat/completions.
    /// </summary>
    public override ChatCompletionProviderSettings CreateDefaultSettings() => new()
    {
        Endpoint = "https://api.groq.com/openai/v1",
        Model = "llama-3.3-70b-versatile"
    };
}
