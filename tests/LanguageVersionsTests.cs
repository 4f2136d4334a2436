/*
 * Drives the language-versions endpoints through signed-in HTTP clients: the options list,
 * creating drafts for several cultures with child pages and a new project, job status lookup, and
 * the admin job dashboard. Each test builds its own ExampleHost. The seeded items appear as 2
 * "Home", 3 "About us" and 4 "Products", and an sv version of 2 is first made without AI
 * translation where a test needs one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cheapskate.AITranslator.Models;
using EPiServer.DataAbstraction;
using Xunit;

namespace Cheapskate.AITranslator.Tests;

public class LanguageVersionsTests
{
    private const string Url = ExampleHost.LanguageVersionsUrl;

    [Fact]
    public async Task Options_list_each_language_with_whether_the_content_has_it()
    {
        using var host = new ExampleHost();
        // Makes an sv version first, so sv reports existsOnContent true alongside the original en.
        await host.CreateLanguageVersionsAsync(false, "sv");
        var editor = host.SignIn("WebEditors");

        var options = await editor.GetFromJsonAsync<JsonElement>(Url + "/options/2");

        var languages = options.GetProperty("languages").EnumerateArray()
            .ToDictionary(language => language.GetProperty("languageId").GetString()!, language => language.GetProperty("existsOnContent").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["en"] = true, ["sv"] = true, ["de"] = false }, languages);
        Assert.Equal("Spring campaign", options.GetProperty("projects")[0].GetProperty("name").GetString());
        // A content link that is not a number is refused with 400, not 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await editor.GetAsync(Url + "/options/not-a-link")).StatusCode);
    }

    [Fact]
    public async Task Create_makes_drafts_with_child_pages_in_a_new_project_and_one_job_per_culture()
    {
        using var host = new ExampleHost();
        host.UseProvider("groq", ExampleHost.ApiUrl);
        await host.CreateLanguageVersionsAsync(false, "sv");
        var products = (EPiServer.Core.ContentData)host.Content(4, "en");
        // Editing "Products" is limited to CmsAdmins. AccessLevel.NoAccess on the save lets this
        // setup publish without a rights check.
        products.AccessRights = new() { ["CmsAdmins"] = EPiServer.Security.AccessLevel.Edit };
        host.Get<EPiServer.IContentRepository>().Save(products, EPiServer.DataAccess.SaveAction.Publish, EPiServer.Security.AccessLevel.NoAccess);

        var response = await host.SignIn("WebEditors").PostAsJsonAsync(Url, new
        {
            contentLink = "2",
            targetLanguages = new[] { "sv", "de" },
            includeChildPages = true,
            useAiTranslation = true,
            createNewProject = true
        });

        var result = (await response.Content.ReadFromJsonAsync<LanguageVersionCreationResult>(JsonSerializerOptions.Web))!;
        var statuses = result.Items.ToDictionary(item => (item.Name, item.Language), item => item.Status);
        // "Home" already has sv from the earlier call, so sv is skipped for it while "About us"
        // gets a new sv draft.
        Assert.Equal(LanguageCreationStatus.SkippedAlreadyExists, statuses[("Home", "sv")]);
        Assert.Equal(LanguageCreationStatus.CreatedDraft, statuses[("Home", "de")]);
        Assert.Equal(LanguageCreationStatus.CreatedDraft, statuses[("About us", "sv")]);
        // The WebEditors caller lacks edit rights on "Products", so its de version fails and, as
        // 429 shows, is never created.
        Assert.Equal(LanguageCreationStatus.Failed, statuses[("Products", "de")]);
        // Two cultures were asked for, so there are two jobs, though three drafts were made.
        Assert.Equal(2, result.TranslationJobIds.Count);
        Assert.Equal("de", ((EPiServer.Core.ILocalizable)host.Content(3, "de")).Language!.Name);
        Assert.Throws<EPiServer.Core.ContentNotFoundException>(() => host.Content(4, "de"));
        // The three new drafts: sv of "About us", de of the start page and "About us"; the editor
        // may not edit "Products".
        Assert.Equal(3, host.Get<ProjectRepository>().ListItems(result.ProjectId!.Value).Count());
    }

    [Fact]
    public async Task Status_of_an_unknown_job_is_not_found()
    {
        using var host = new ExampleHost();

        // A fresh Guid matches no job, so the lookup answers 404.
        var response = await host.SignIn("WebEditors").GetAsync(Url + "/jobs/" + Guid.NewGuid().ToString("N"));

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Dashboard_is_for_admins_and_only_requeues_failed_jobs()
    {
        const string dashboard = "/episerver/backoffice/ai-translator-jobs";
        using var host = new ExampleHost();
        // The job must end Failed for the dashboard to list it, so the provider endpoint is
        // pointed at port 1. With retries set to zero, the failure is immediate.
        host.UseProvider("groq", "http://localhost:1");
        var jobId = (await host.CreateLanguageVersionsAsync(true, "sv")).TranslationJobIds.Single();
        await host.WaitForJobAsync(jobId);
        // The dashboard acts on Hangfire's own job id, which differs from the translator's jobId,
        // so it is read from the single failed entry.
        var hangfireJobId = host.Get<Hangfire.JobStorage>().GetMonitoringApi().FailedJobs(0, 1).Single().Key;
        var admin = host.SignIn("CmsAdmins");
        var page = await admin.GetStringAsync(dashboard + "/jobs/failed");
        // The dashboard page carries its antiforgery token in a csrf-token meta tag, and each POST
        // sends it as a header.
        var token = Regex.Match(page, "csrf-token\" content=\"([^\"]+)\"").Groups[1].Value;
        async Task<HttpStatusCode> Post(string action)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{dashboard}/jobs/actions/{action}/{hangfireJobId}");
            request.Headers.Add("RequestVerificationToken", token);
            return (await admin.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Forbidden, (await host.SignIn("WebEditors").GetAsync(dashboard)).StatusCode);
        // An admin may not delete the job, and only requeue is allowed.
        Assert.Equal(HttpStatusCode.Forbidden, await Post("delete"));
        var stats = new HttpRequestMessage(HttpMethod.Post, dashboard + "/stats") { Content = new FormUrlEncodedContent([KeyValuePair.Create("metrics[]", "failed:count")]) };
        stats.Headers.Add("RequestVerificationToken", token);
        Assert.Contains("\"failed:count\"", await (await admin.SendAsync(stats)).Content.ReadAsStringAsync());
        host.UseProvider("groq", ExampleHost.ApiUrl);
        Assert.Equal(HttpStatusCode.NoContent, await Post("requeue"));
        // Only Completed is awaited, because right after requeue the status may still read Failed,
        // which the default states would accept at once.
        Assert.Equal(TranslationJobState.Completed, (await host.WaitForJobAsync(jobId, TranslationJobState.Completed)).State);
    }
}
