using System.Net;
using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using EPiServer.Core;
using Xunit;

namespace Cheapskate.AITranslator.Tests;

public class ProviderTests
{
    /// <summary>
    /// Two items of one page and language that differ in property path and tone; each translation
    /// must come back under its own item key.
    /// </summary>
    private static readonly TranslationWorkItem[] Batch =
    [
        new("job", new ContentReference(2), "sv", "Heading", "Welcome", TranslationTone.Neutral, null),
        new("job", new ContentReference(2), "sv", "Links[0].Text", "About us", TranslationTone.Formal, null)
    ];

    [Theory]
    [InlineData("groq")]
    [InlineData("azure")]
    [InlineData("deepl")]
    public async Task Selected_provider_translates_a_two_item_batch_under_the_item_keys(string providerId)
    {
        using var host = new ExampleHost();
        host.UseProvider(providerId, ExampleHost.ApiUrl);

        var translations = await host.Get<IAiTranslationClient>()
            .TranslateAsync(Batch, host.Get<IAiTranslationSettingsService>().Get());

        Assert.Equal("[sv] Welcome", translations[Batch[0].Key]);
        Assert.Equal("[sv] About us", translations[Batch[1].Key]);
    }

    [Fact]
    public async Task Provider_throws_with_the_status_of_an_error_answer()
    {
        using var host = new ExampleHost();
        var provider = host.Get<IEnumerable<IAiTranslationProvider>>().Single(provider => provider.Id == "azure");
        var settings = provider.CreateSettings(new AiTranslationProviderConfigurationModel { ProviderId = "azure", Endpoint = ExampleHost.ApiUrl });

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => provider.TranslateAsync(Batch, settings));

        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
