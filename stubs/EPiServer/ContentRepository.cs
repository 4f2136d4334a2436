/*
 * Stand-in for the CMS (its packages are not served here): an in-memory content repository. It
 * keeps every saved version per content item and language, hands out copies, creates language
 * branches and answers which version of a language is published. A save that asks for an access
 * level checks the signed-in user of the current request against the content's access rights.
 */
using System.Globalization;
using System.Security.Claims;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.DataAccess
{
    /// <summary>
    /// Only Save and Publish exist here, where the CMS enum also has further actions such as
    /// CheckIn and Schedule, and flags such as ForceNewVersion.
    /// </summary>
    public enum SaveAction
    {
        Save,
        Publish
    }
}

namespace EPiServer.Security
{
    /// <summary>
    /// Only three levels exist here, where the CMS also defines Create, Delete, Publish, Administer
    /// and FullAccess.
    /// </summary>
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Edit = 4
    }
}

namespace EPiServer
{
    using EPiServer.DataAccess;
    using EPiServer.Security;
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Only a few members of the CMS interface are here, where the CMS one also has GetDefault,
    /// Delete, Move and Copy, among others.
    /// </summary>
    public interface IContentRepository
    {
        T Get<T>(ContentReference contentLink) where T : IContent;

        T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : IContent;

        IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContent;

        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;

        T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContent;

        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    }

    public sealed class InMemoryContentRepository(IHttpContextAccessor httpContextAccessor)
        : IContentRepository, IContentVersionRepository
    {
        /// <summary>The rights of content that neither it nor an ancestor sets.</summary>
        private static readonly Dictionary<string, AccessLevel> SiteAccessRights = new()
        {
            ["WebEditors"] = AccessLevel.Read | AccessLevel.Edit,
            ["CmsAdmins"] = AccessLevel.Read | AccessLevel.Edit,
            ["Administrators"] = AccessLevel.Read | AccessLevel.Edit
        };

        private readonly object _sync = new();
        private readonly List<StoredVersion> _versions = [];
        private int _lastId;
        private int _lastWorkId;

        public T Get<T>(ContentReference contentLink) where T : IContent =>
            Get<T>(contentLink, LanguageSelector.AutoDetect());

        public T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : IContent
        {
            lock (_sync)
            {
                var version = contentLink.WorkID > 0
                    ? _versions.FirstOrDefault(item => item.Link == contentLink)
                    : Current(contentLink.ID, selector.LanguageBranch ?? MasterLanguage(contentLink.ID));
                return version is not null && version.Content is T
                    ? (T)(object)version.Copy()
                    : throw new ContentNotFoundException(contentLink);
            }
        }

        public IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : IContent
        {
            lock (_sync)
            {
                return _versions.Where(item => item.Link.ID == contentLink.ID)
                    .Select(item => item.Language).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    .Select(language => Current(contentLink.ID, language)!.Copy()).OfType<T>().ToList();
            }
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent
        {
            lock (_sync)
            {
                return _versions.Where(item => item.Content.ParentLink.ID == contentLink.ID && !ContentReference.IsNullOrEmpty(item.Content.ParentLink))
                    .Select(item => item.Link.ID).Distinct().ToList()
                    .Select(id => Current(id, MasterLanguage(id))!.Copy()).OfType<T>().ToList();
            }
        }

        public T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContent
        {
            var branch = (ContentData)(object)Get<IContent>(contentLink.ToReferenceWithoutVersion());
            branch.ContentLink = contentLink.ToReferenceWithoutVersion();
            branch.Language = language;
            branch.Name = string.Empty;
            foreach (var property in branch.Property.Where(property => property.IsLanguageSpecific))
            {
                property.Value = null;
            }

            return (T)(object)branch;
        }

        /// <summary>
        /// A save here raises no content events and runs no validation, where the CMS does both
        /// before it stores content.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            lock (_sync)
            {
                var data = (ContentData)content;
                if (access != AccessLevel.NoAccess && !HasAccess(data, access))
                {
                    throw new AccessDeniedException(data.ContentLink);
                }

                if (ContentReference.IsNullOrEmpty(data.ContentLink))
                {
                    data.ContentLink = new ContentReference(++_lastId);
                    data.ContentGuid = data.ContentGuid == Guid.Empty ? Guid.NewGuid() : data.ContentGuid;
                    data.MasterLanguage ??= data.Language ??= CultureInfo.GetCultureInfo("en");
                }

                var language = (data.Language ?? data.MasterLanguage ?? CultureInfo.GetCultureInfo("en")).Name;
                var existing = _versions.FirstOrDefault(item => item.Link == data.ContentLink && !item.Published);
                if (action == SaveAction.Save && existing is not null)
                {
                    _versions.Remove(existing);
                }

                if (action == SaveAction.Publish)
                {
                    _versions.Where(item => item.Link.ID == data.ContentLink.ID && item.Language == language)
                        .ToList().ForEach(item => item.Published = false);
                }

                var link = existing?.Link ?? new ContentReference(data.ContentLink.ID, ++_lastWorkId, data.ContentLink.ProviderName);
                var stored = data.CreateWritableClone();
                stored.ContentLink = link;
                _versions.Add(new StoredVersion(link, language, stored) { Published = action == SaveAction.Publish });
                return link;
            }
        }

        public ContentVersion? LoadPublished(ContentReference contentLink, string language)
        {
            lock (_sync)
            {
                var published = _versions.LastOrDefault(item =>
                    item.Link.ID == contentLink.ID && item.Published && item.Language.Equals(language, StringComparison.OrdinalIgnoreCase));
                return published is null ? null : new ContentVersion(published.Link, published.Language);
            }
        }

        /// <summary>
        /// Reads the stored rights of the content (of its parent when it is new), else of the
        /// nearest ancestor that has some, else the site's, for the user of the current request.
        /// </summary>
        private bool HasAccess(ContentData content, AccessLevel access)
        {
            var link = ContentReference.IsNullOrEmpty(content.ContentLink) ? content.ParentLink : content.ContentLink;
            Dictionary<string, AccessLevel>? rights = null;
            while (rights is null && !ContentReference.IsNullOrEmpty(link))
            {
                var stored = Current(link.ID, MasterLanguage(link.ID))?.Content;
                rights = stored?.AccessRights;
                link = stored?.ParentLink ?? ContentReference.EmptyReference;
            }

            var user = httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal();
            return (rights ?? SiteAccessRights).Any(right => user.IsInRole(right.Key) && right.Value.HasFlag(access));
        }

        private string MasterLanguage(int id) =>
            _versions.FirstOrDefault(item => item.Link.ID == id)?.Content.MasterLanguage?.Name ?? "en";

        /// <summary>The published version of a language, else its latest draft.</summary>
        private StoredVersion? Current(int id, string language)
        {
            var versions = _versions.Where(item => item.Link.ID == id && item.Language.Equals(language, StringComparison.OrdinalIgnoreCase)).ToList();
            return versions.LastOrDefault(item => item.Published) ?? versions.LastOrDefault();
        }

        private sealed record StoredVersion(ContentReference Link, string Language, ContentData Content)
        {
            public bool Published { get; set; }

            public ContentData Copy() => Content.CreateWritableClone();
        }
    }
}
