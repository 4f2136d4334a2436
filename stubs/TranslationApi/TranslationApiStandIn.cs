/*
 * Stand-in for the remote translation APIs (OpenAI-style chat completions, Azure AI Translator v3
 * and DeepL v2): not a translator. Each endpoint needs its key header, and answers every text of
 * the request as "[<target language>] <text>", in that API's response shape.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TranslationApi;

public static class TranslationApiStandIn
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        // The user message holds {"targetLanguage", "tone", "texts": {key: text}}; the answer is
        // the JSON object of the same keys that the prompt asks for.
        app.MapPost("/chat/completions", (HttpRequest request, JsonObject body) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return Results.Unauthorized();
            }

            var message = JsonNode.Parse(body["messages"]!.AsArray().Last(item => (string?)item!["role"] == "user")!["content"]!.GetValue<string>())!;
            var language = message["targetLanguage"]!.GetValue<string>();
            var translations = message["texts"]!.AsObject()
                .ToDictionary(text => text.Key, text => Translate(language, text.Value!.GetValue<string>()));
            return Results.Json(new
            {
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = JsonSerializer.Serialize(translations) }, finish_reason = "stop" }
                }
            });
        });

        app.MapPost("/translate", (HttpRequest request, string to, JsonArray body) =>
            string.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"])
                ? Results.Unauthorized()
                : Results.Json(body.Select(item => new
                {
                    translations = new[] { new { text = Translate(to, item!["Text"]!.GetValue<string>()), to } }
                })));

        app.MapPost("/v2/translate", (HttpRequest request, JsonObject body) =>
            !request.Headers.Authorization.ToString().StartsWith("DeepL-Auth-Key ", StringComparison.Ordinal)
                ? Results.Unauthorized()
                : Results.Json(new
                {
                    translations = body["text"]!.AsArray().Select(text => new
                    {
                        text = Translate(body["target_lang"]!.GetValue<string>(), text!.GetValue<string>())
                    })
                }));

        return app;
    }

    private static string Translate(string language, string text) => $"[{language.ToLowerInvariant()}] {text}";
}
