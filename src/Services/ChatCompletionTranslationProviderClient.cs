/*
 * Shared client for providers that offer an OpenAI-style chat-completion API. One request carries
 * the whole batch: the user message is a JSON object with the target language, the tone and the
 * texts keyed by TranslationWorkItem.Key, and the model is asked to answer with a JSON object that
 * maps the same keys to the translations.
 */
using System.Text.Json;
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

public abstract class ChatCompletionTranslationProviderClient : AiTranslationProviderBase<ChatCompletionProviderSettings>
{
    private const string SystemPrompt =
        "You translate website content. The user message is a JSON object with \"targetLanguage\" (a culture name), " +
        "\"tone\" and \"texts\", an object of keys and source texts. Translate every text into the target language " +
        "in the given tone. Keep HTML markup, placeholders and line breaks as they are. Answer with only a JSON " +
        "object that has exactly the keys of \"texts\" and the translations as their values.";

    private readonly IHttpClientFactory _httpClientFactory;

    protected ChatCompletionTranslationProviderClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public override async Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        ChatCompletionProviderSettings settings,
        CancellationToken cancellationToken = default)
    {
        // A job's items share one target language and one tone, so the first item names both.
        var texts = batch.ToDictionary(item => item.Key, item => item.SourceText, StringComparer.Ordinal);
        var userMessage = JsonSerializer.Serialize(new
        {
            targetLanguage = batch[0].Language,
            tone = batch[0].Tone.ToString(),
            texts
        });
        var body = new Dictionary<string, object>
        {
            ["model"] = settings.Model,
            ["messages"] = new[]
            {
                new { role = "system", content = SystemPrompt },
                new { role = "user", content = userMessage }
            },
            ["response_format"] = new { type = "json_object" }
        };
        if (settings.MaxOutputTokens.HasValue)
        {
            body["max_tokens"] = settings.MaxOutputTokens.Value;
        }

        var answer = await TranslationProviderHttp.PostJsonAsync(
            _httpClientFactory,
            TranslationProviderHttp.Combine(settings.Endpoint, "chat/completions"),
            body,
            new Dictionary<string, string> { ["Authorization"] = "Bearer " + settings.ApiKey },
            cancellationToken);
        var content = answer.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(content ?? string.Empty)
            ?? throw new InvalidOperationException($"Provider '{Id}' answered without translations.");
    }
}
