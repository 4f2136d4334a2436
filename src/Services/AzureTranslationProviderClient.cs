/*
 * Azure AI Translator, Text Translation v3. One request carries the whole batch; the answer lists
 * the translations in the order of the texts sent. The source language is detected by the
 * service, because the work items carry only the target language. Texts are sent as HTML, since
 * XhtmlString values keep their markup.
 */
using Cheapskate.AITranslator.Models;

namespace Cheapskate.AITranslator.Services;

public sealed class AzureTranslationProviderClient : AiTranslationProviderBase<AzureTranslatorProviderSettings>
{
    private readonly IHttpClientFactory _httpClientFactory;

    public AzureTranslationProviderClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public override string Id => "azure";

    public override string LocalizationKey => "/plugins/cheapskateaitranslator/providers/azure";

    public override AzureTranslatorProviderSettings CreateDefaultSettings() => new()
    {
        Endpoint = "https://api.cognitive.microsofttranslator.com"
    };

    public override async Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IReadOnlyList<TranslationWorkItem> batch,
        AzureTranslatorProviderSettings settings,
        CancellationToken cancellationToken = default)
    {
        var headers = new Dictionary<string, string> { ["Ocp-Apim-Subscription-Key"] = settings.ApiKey };
        if (!string.IsNullOrWhiteSpace(settings.AzureRegion))
        {
            headers["Ocp-Apim-Subscription-Region"] = settings.AzureRegion;
        }

        var answer = await TranslationProviderHttp.PostJsonAsync(
            _httpClientFactory,
            TranslationProviderHttp.Combine(
                settings.Endpoint,
                $"translate?api-version=3.0&to={Uri.EscapeDataString(batch[0].Language)}&textType=html"),
            batch.Select(item => new { Text = item.SourceText }).ToArray(),
            headers,
            cancellationToken);
        return batch.Zip(answer.EnumerateArray())
            .ToDictionary(
                pair => pair.First.Key,
                pair => pair.Second.GetProperty("translations")[0].GetProperty("text").GetString() ?? string.Empty,
                StringComparer.Ordinal);
    }
}
