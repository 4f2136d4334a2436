/*
 * Seeds the example site: languages en, sv and de, a project, and a published start page with a
 * heading, rich text, a content area holding a shared block and an inline block, a link collection
 * and two child pages.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.SpecializedProperties;

namespace Cheapskate.AITranslator.Example;

public static class ExampleSite
{
    /// <summary>
    /// These ids tie each content type saved in Seed to the ContentTypeID of the content seeded
    /// after it, so both sides read the same constant.
    /// </summary>
    public const int StartPageTypeId = 1;
    public const int StandardPageTypeId = 2;
    public const int TeaserBlockTypeId = 3;

    /// <summary>
    /// The order matters: language branches and content types are saved before any content, the
    /// shared block is published before the start page because the start page's content area reads
    /// its ContentLink and ContentGuid, and the start page comes before the child pages that use
    /// its ContentLink as ParentLink.
    /// </summary>
    public static void Seed(IServiceProvider services)
    {
        foreach (var language in new[] { "en", "sv", "de" })
        {
            services.GetRequiredService<InMemoryLanguageBranchRepository>().Save(new LanguageBranch(language));
        }

        var contentTypes = services.GetRequiredService<InMemoryContentTypeRepository>();
        // Each property name becomes a PropertyDefinition: StartPage gets four, while StandardPage
        // and TeaserBlock get only Heading.
        contentTypes.Save(ContentType(StartPageTypeId, "StartPage", "Heading", "MainBody", "MainArea", "Links"));
        contentTypes.Save(ContentType(StandardPageTypeId, "StandardPage", "Heading"));
        contentTypes.Save(ContentType(TeaserBlockTypeId, "TeaserBlock", "Heading"));
        services.GetRequiredService<ProjectRepository>().Save(new Project { Name = "Spring campaign" });

        var repository = services.GetRequiredService<IContentRepository>();
        var sharedBlock = Publish(repository, new BlockData { Name = "Contact teaser", ContentTypeID = TeaserBlockTypeId }, Text("Heading", "Contact us"));
        // The inline block is never saved on its own and never passes through Publish, so its
        // Language is not set here; it exists only inside the content area item below.
        var inlineBlock = new BlockData { Name = "Sale teaser", ContentTypeID = TeaserBlockTypeId };
        inlineBlock.Property.Add(Text("Heading", "Summer sale"));
        var startPage = Publish(
            repository,
            new PageData { Name = "Home", ContentTypeID = StartPageTypeId },
            Text("Heading", "Welcome"),
            Text("MainBody", new XhtmlString("<p>Fresh ideas for your home.</p>")),
            Text("MainArea", new ContentArea
            {
                Items =
                [
                    new ContentAreaItem { ContentLink = sharedBlock.ContentLink, ContentGuid = sharedBlock.ContentGuid },
                    new ContentAreaItem { InlineBlock = inlineBlock }
                ]
            }),
            Text("Links", new LinkItemCollection
            {
                new LinkItem { Href = "/about", Text = "About us", Title = "Read about us" },
                new LinkItem { Href = "/products", Text = "Products", Title = "See what we sell" }
            }));
        // Both child pages hang under the start page through ParentLink.
        Publish(repository, new PageData { Name = "About us", ContentTypeID = StandardPageTypeId, ParentLink = startPage.ContentLink }, Text("Heading", "Who we are"));
        Publish(repository, new PageData { Name = "Products", ContentTypeID = StandardPageTypeId, ParentLink = startPage.ContentLink }, Text("Heading", "What we sell"));
    }

    /// <summary>
    /// The name matches the type, and target-typed new() builds a ContentType with one
    /// PropertyDefinition per name, in the order given.
    /// </summary>
    private static ContentType ContentType(int id, string name, params string[] properties) => new()
    {
        ID = id,
        Name = name,
        PropertyDefinitions = properties.Select(property => new PropertyDefinition { Name = property }).ToList()
    };

    /// <summary>
    /// The value can be any object, not only a string: the start page passes an XhtmlString, a
    /// ContentArea and a LinkItemCollection through it. Every property built here is language
    /// specific.
    /// </summary>
    private static PropertyData Text(string name, object value) => new() { Name = name, Value = value, IsLanguageSpecific = true };

    private static ContentData Publish(IContentRepository repository, ContentData content, params PropertyData[] properties)
    {
        // Every item published here gets en as both its language and master language; no sv or de
        // versions are created.
        content.Language = content.MasterLanguage = CultureInfo.GetCultureInfo("en");
        foreach (var property in properties)
        {
            content.Property.Add(property);
        }

        // AccessLevel.NoAccess asks for no access check. Program.cs calls Seed before
        // authentication is set up, so there is no signed-in user.
        repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
        // The same instance is returned so callers can read its ContentLink and ContentGuid after
        // the save.
        return content;
    }
}
