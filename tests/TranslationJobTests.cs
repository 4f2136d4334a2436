using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using EPiServer.Core;
using EPiServer.SpecializedProperties;
using Xunit;

namespace Cheapskate.AITranslator.Tests;

public class TranslationJobTests
{
    [Fact]
    public async Task Queued_job_translates_the_swedish_draft_and_completes()
    {
        using var host = new ExampleHost();
        host.UseProvider("groq", ExampleHost.ApiUrl);

        var created = await host.CreateLanguageVersionsAsync(true, "sv");
        var status = await host.WaitForJobAsync(created.TranslationJobIds.Single());

        Assert.Equal((TranslationJobState.Completed, null), (status.State, status.Error));
        var draft = host.Content(2, "sv");
        Assert.Equal("[sv] Home", draft.Name);
        Assert.Equal("[sv] <p>Fresh ideas for your home.</p>", ExampleHost.Value(draft, "MainBody"));
        // The second item of MainArea is an inline block, and its own Heading is translated too.
        var inlineBlock = ((ContentArea)draft.Property["MainArea"]!.Value!).Items[1].InlineBlock!;
        Assert.Equal("[sv] Summer sale", ExampleHost.Value(inlineBlock, "Heading"));
        var links = (LinkItemCollection)draft.Property["Links"]!.Value!;
        Assert.Equal(("[sv] About us", "[sv] Read about us"), (links[0].Text, links[0].Title));
    }

    [Fact]
    public async Task Provider_failure_marks_the_job_failed_with_its_error()
    {
        using var host = new ExampleHost();
        host.UseProvider("deepl", ExampleHost.ApiUrl + "/missing");

        var created = await host.CreateLanguageVersionsAsync(true, "sv");
        var status = await host.WaitForJobAsync(created.TranslationJobIds.Single());

        Assert.Equal(TranslationJobState.Failed, status.State);
        Assert.Contains("404", status.Error);
    }

    [Fact]
    public async Task Resumed_job_sends_only_the_items_not_yet_translated()
    {
        using var host = new ExampleHost();
        // With conserveApiCalls false, the items are sent without the batching that saving calls
        // may use.
        host.UseProvider("azure", ExampleHost.ApiUrl, conserveApiCalls: false);
        // Creates the sv draft without AI translation, so the processor has a draft to write into.
        await host.CreateLanguageVersionsAsync(false, "sv");
        var store = host.Get<AiTranslationJobStore>();
        var jobId = Guid.NewGuid().ToString("N");
        store.Create(jobId,
        [
            new(jobId, new ContentReference(2), "sv", "$content-name", "Home", TranslationTone.Neutral, null),
            new(jobId, new ContentReference(2), "sv", "Heading", "Welcome", TranslationTone.Neutral, null)
        ]);
        var record = store.Load(jobId);
        var payload = store.LoadPayload(record);
        (payload.Items[0].Translation, payload.Items[0].TranslationCompleted) = ("Hem", true);
        store.SavePayload(jobId, record, payload);

        // Runs the job synchronously from English to Swedish for content 2, bypassing Hangfire.
        await host.Get<AiTranslationJobProcessor>().ExecuteAsync(jobId, "2", "en", "sv", CancellationToken.None);

        var draft = host.Content(2, "sv");
        Assert.Equal(("Hem", "[sv] Welcome"), (draft.Name, ExampleHost.Value(draft, "Heading")));
        Assert.Equal(TranslationJobState.Completed, store.GetStatus(jobId)!.State);
    }
}
