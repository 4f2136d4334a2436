/*
 * Covers the admin-facing provider settings through the settings service, the dynamic data store
 * and the settings pages. It checks that the key is encrypted at rest and masked on the page, that
 * only admins get in, that a save is validated, that the masked placeholder keeps the stored key,
 * and that deleting the selected provider turns translation off. The form posts send the
 * antiforgery token scraped from the settings page.
 */
using System.Net;
using System.Text.Json;
using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using EPiServer.Data.Dynamic;
using Xunit;

namespace Cheapskate.AITranslator.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_provider_configuration_is_read_back_with_its_key_encrypted_at_rest()
    {
        using var host = new ExampleHost();
        host.Get<IAiTranslationSettingsService>().SaveProviderConfiguration(new AiTranslationProviderConfigurationModel
        {
            ProviderId = "deepl",
            ApiKey = "plain-secret",
            Endpoint = "http://localhost:1"
        });

        // The service gives back the plain key, while the raw record in the store below must not
        // contain it.
        var saved = host.Get<IAiTranslationSettingsService>().GetSettingsPage().ProviderConfigurations.Single();
        Assert.Equal(("deepl", "plain-secret"), (saved.ProviderId, saved.ApiKey));
        // Reads the store by its literal name, so renaming the store breaks this test.
        var stored = DynamicDataStoreFactory.Instance.GetStore("Cheapskate.AITranslator.ProviderSettings.v3")!
            .LoadAll<AiTranslationProviderSettingsRecord>().Single();
        Assert.DoesNotContain("plain-secret", stored.SettingsJson);
    }

    [Fact]
    public async Task Admin_menu_links_the_localized_settings_entry()
    {
        using var host = new ExampleHost();

        var menu = await host.SignIn("CmsAdmins").GetStringAsync("/episerver/cms/admin-menu");

        // The admin-menu page lists only items whose IsAvailable is true for the caller and shows
        // the item's Url, Text and Path. This checks the localized text "AI Translator" and its
        // menu path.
        Assert.Contains("<a href=\"/cheapskate/ai-translator/settings\">AI Translator</a> (/global/cms/cheapskate-ai-translator-settings)", menu);
    }

    [Fact]
    public async Task Settings_page_shows_masked_keys_to_admins_and_refuses_others()
    {
        using var host = new ExampleHost();
        host.UseProvider("groq", "http://localhost:1");

        // The Administrators role is admitted here, as CmsAdmins is in the other tests.
        var page = await host.SignIn("Administrators").GetStringAsync(ExampleHost.SettingsUrl);

        // The stored key "test-key" must appear only as eight asterisks.
        Assert.Contains("name=\"ApiKey\" value=\"********\"", page);
        Assert.DoesNotContain("test-key", page);
        Assert.Contains(">Groq<", page);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SignIn("WebEditors").GetAsync(ExampleHost.SettingsUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync(ExampleHost.SettingsUrl)).StatusCode);
    }

    [Fact]
    public async Task Save_requires_a_configured_provider_and_a_provider_to_enable()
    {
        using var host = new ExampleHost();
        var admin = host.SignIn("CmsAdmins");
        // One token serves all three posts, since it belongs to the same signed-in client.
        var token = await ExampleHost.AntiforgeryTokenAsync(admin);

        // Selecting azure before any azure configuration exists is refused with a form error.
        var unconfigured = await admin.PostAsync(ExampleHost.SettingsUrl, ExampleHost.Form(token, ("ProviderId", "azure")));
        // Enabling with an empty provider id is refused as well.
        var noProvider = await admin.PostAsync(ExampleHost.SettingsUrl, ExampleHost.Form(token, ("Enabled", "true"), ("ProviderId", "")));
        host.Get<IAiTranslationSettingsService>().SaveProviderConfiguration(new AiTranslationProviderConfigurationModel { ProviderId = "azure", ApiKey = "key" });
        // Once an azure configuration is saved, the same kind of post succeeds and answers with a
        // redirect. The client does not follow redirects, so the test sees it as its status code.
        var valid = await admin.PostAsync(ExampleHost.SettingsUrl, ExampleHost.Form(token, ("Enabled", "true"), ("ProviderId", "azure")));

        Assert.Contains("Add a configuration for the selected provider.", await unconfigured.Content.ReadAsStringAsync());
        Assert.Contains("before enabling AI translation", await noProvider.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, valid.StatusCode);
        var settings = host.Get<IAiTranslationSettingsService>().Get();
        Assert.Equal((true, "azure"), (settings.Enabled, settings.ProviderId));
    }

    [Fact]
    public async Task SaveProvider_keeps_the_stored_key_for_the_placeholder_and_refuses_unknown_providers()
    {
        using var host = new ExampleHost();
        host.UseProvider("deepl", "http://localhost:1");
        var admin = host.SignIn("CmsAdmins");
        var token = await ExampleHost.AntiforgeryTokenAsync(admin);

        var saved = await admin.PostAsync(ExampleHost.SettingsUrl + "/providers",
            ExampleHost.Form(token, ("ProviderId", "deepl"), ("ApiKey", "********"), ("Endpoint", " http://localhost:2 ")));
        var unknown = await admin.PostAsync(ExampleHost.SettingsUrl + "/providers",
            ExampleHost.Form(token, ("ProviderId", "unknown"), ("ApiKey", "key")));

        var answer = JsonDocument.Parse(await saved.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("********", answer.GetProperty("apiKey").GetString());
        var settings = Assert.IsType<DeepLProviderSettings>(host.Get<IAiTranslationSettingsService>().Get().ProviderSettings);
        Assert.Equal(("test-key", "http://localhost:2"), (settings.ApiKey, settings.Endpoint));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task Deleting_the_selected_provider_removes_it_and_disables_translation()
    {
        using var host = new ExampleHost();
        host.UseProvider("gemini", "http://localhost:1");
        var admin = host.SignIn("CmsAdmins");
        var request = new HttpRequestMessage(HttpMethod.Delete, ExampleHost.SettingsUrl + "/providers/gemini");
        // The DELETE carries the antiforgery token as a header, since it has no form body.
        request.Headers.Add("RequestVerificationToken", await ExampleHost.AntiforgeryTokenAsync(admin));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.SendAsync(request)).StatusCode);

        var page = host.Get<IAiTranslationSettingsService>().GetSettingsPage();
        Assert.Empty(page.ProviderConfigurations);
        // Removing the selected provider also clears the selection, to an empty string rather than
        // null, and sets Enabled to false.
        Assert.Equal((false, ""), (page.Enabled, page.ProviderId));
    }
}
