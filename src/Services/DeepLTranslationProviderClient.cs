/*
 * DeepL API v2. One request carries the whole batch; the answer lists the translations in the
 * order of the texts sent. The source language is detected by the service, because the work items
 * carry only the target language. Texts are sent as HTML, since XhtmlString values keep their
 * markup.
 */
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

public sealed class DeepLTranslationProviderClient : AiTranslationProviderBase<DeepLProviderSettings>
{
    private readonly IHttpClientFactory _httpClientFactory;

    public DeepLTranslationProviderClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public override string Id => "deepl";

    public override string LocalizationKey => "/plugins/cheapskateaitranslator/providers/deepl";

    public override DeepLProviderSettings CreateDefaultSettings() => new()
    {
        Endpoint = "https://api-free.deepl.com"
    };

    public override async Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        DeepLProviderSettings settings,
        CancellationToken cancellationToken = default)
    {
        var answer = await TranslationProviderHttp.PostJsonAsync(
            _httpClientFactory,
            TranslationProviderHttp.Combine(settings.Endpoint, "v2/translate"),
            new
            {
                text = batch.Select(item => item.SourceText).ToArray(),
                target_lang = batch[0].Language.ToUpperInvariant(),
                tag_handling = "html"
            },
            new Dictionary<string, string> { ["Authorization"] = "DeepL-Auth-Key " + settings.ApiKey },
            cancellationToken);
        return batch.Zip(answer.GetProperty("translations").EnumerateArray())
            .ToDictionary(
                pair => pair.First.Key,
                pair => pair.Second.GetProperty("text").GetString() ?? string.Empty,
                StringComparer.Ordinal);
    }
}
