/*
 * Sends one JSON request for a provider client and reads the JSON answer. A non-success answer
 * throws with its status code, so the translation job fails and Hangfire records the error.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Cheapskate.AITranslator.Services;

internal static class TranslationProviderHttp
{
    public static async Task<JsonElement> PostJsonAsync(
        IHttpClientFactory httpClientFactory,
        string url,
        object body,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        foreach (var header in headers)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        using var response = await httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"The translation provider answered {(int)response.StatusCode} ({response.StatusCode}) for '{url}'.",
                null,
                response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
    }

    /// <summary>Joins a configured base endpoint and an API path with exactly one slash.</summary>
    public static string Combine(string endpoint, string path) => endpoint.TrimEnd('/') + "/" + path.TrimStart('/');
}
