/*
 * The example site started in memory for one test, with empty stores, and the TranslationApi
 * stand-in on a free port of this machine, shared by all tests.
 */
extern alias StandIn;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using Hangfire;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using StandIn::TranslationApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cheapskate.AITranslator.Tests;

/// <summary>
/// Each instance is one running example site. The constructor resets the dynamic data stores and
/// forces the server to start, so a test sees empty stores and a live host as soon as it is
/// constructed.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    public const string SettingsUrl = "/cheapskate/ai-translator/settings";
    public const string LanguageVersionsUrl = "/cheapskate/ai-translator/language-versions";

    private static readonly Lazy<string> TranslationApiUrl = new(() =>
    {
        var api = TranslationApiStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        api.StartAsync().GetAwaiter().GetResult();
        return api.Urls.First();
    });

    /// <summary>
    /// GlobalJobFilters is static, so this runs once and affects every host in the process. Single
    /// throws unless exactly one AutomaticRetryAttribute is registered.
    /// </summary>
    static ExampleHost()
    {
        // Hangfire retries a failed job later by default; the tests read the Failed state at once.
        GlobalJobFilters.Filters.Select(filter => filter.Instance).OfType<AutomaticRetryAttribute>().Single().Attempts = 0;
    }

    public ExampleHost()
    {
        // Giving the factory a fresh instance drops the settings and job records that an earlier
        // host wrote to the shared static stores.
        DynamicDataStoreFactory.Instance = new DynamicDataStoreFactory();
        // Reading Server makes the factory build and start the host now rather than on the first
        // client or service request.
        _ = Server;
    }

    public static string ApiUrl => TranslationApiUrl.Value;

    /// <summary>
    /// Each call opens a new scope that is not disposed, so scoped services resolved by two calls
    /// are different instances.
    /// </summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// With automatic redirects off, a redirect answer reaches the test as its own status code,
    /// such as the 302 after a valid settings post. The client keeps the sign-in cookie, and roles
    /// is a comma-separated list.
    /// </summary>
    public HttpClient SignIn(string roles)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        client.GetAsync($"/stand-in/sign-in?user=tester&roles={roles}").GetAwaiter().GetResult().EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>
    /// The client must be allowed to see the settings page. When the hidden field is not found, the
    /// failed match yields an empty string.
    /// </summary>
    public static async Task<string> AntiforgeryTokenAsync(HttpClient client) =>
        Regex.Match(await client.GetStringAsync(SettingsUrl), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    public static FormUrlEncodedContent Form(string token, params (string Name, string Value)[] fields) =>
        new(fields.Select(field => KeyValuePair.Create(field.Name, field.Value)).Append(KeyValuePair.Create("__RequestVerificationToken", token)));

    /// <summary>
    /// Saves the provider configuration first, then the page settings that enable and select that
    /// provider.
    /// </summary>
    public void UseProvider(string providerId, string endpoint, bool conserveApiCalls = true)
    {
        var settings = Get<IAiTranslationSettingsService>();
        settings.SaveProviderConfiguration(new AiTranslationProviderConfigurationModel
        {
            ProviderId = providerId,
            ApiKey = "test-key",
            Endpoint = endpoint,
            Model = "test-model",
            AzureRegion = "westeurope"
        });
        settings.Save(new AiTranslationSettingsPageModel { Enabled = true, ProviderId = providerId, ConserveApiCalls = conserveApiCalls });
    }

    /// <summary>
    /// Always posts for content 2 as a WebEditors user. The result is read with web defaults, which
    /// means camel-case names.
    /// </summary>
    public async Task<LanguageVersionCreationResult> CreateLanguageVersionsAsync(bool useAiTranslation, params string[] languages) =>
        (await (await SignIn("WebEditors").PostAsJsonAsync(LanguageVersionsUrl, new { contentLink = "2", targetLanguages = languages, useAiTranslation }))
            .Content.ReadFromJsonAsync<LanguageVersionCreationResult>(JsonSerializerOptions.Web))!;

    /// <summary>
    /// Polls every 100 ms for at most 300 tries, about 30 seconds. With no states given, it waits
    /// for either end state. GetStatus must know the job.
    /// </summary>
    public async Task<TranslationJobStatus> WaitForJobAsync(string jobId, params TranslationJobState[] states)
    {
        states = states.Length > 0 ? states : [TranslationJobState.Completed, TranslationJobState.Failed];
        var queue = Get<ITranslationJobQueue>();
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var status = queue.GetStatus(jobId)!;
            if (states.Contains(status.State))
            {
                return status;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"Job {jobId} did not finish.");
    }

    /// <summary>
    /// Throws ContentNotFoundException when the item has no version in that language.
    /// </summary>
    public IContent Content(int id, string language) =>
        Get<IContentRepository>().Get<IContent>(new ContentReference(id), new LanguageSelector(language));

    public static string? Value(IContent content, string property) => content.Property[property]?.Value?.ToString();
}
