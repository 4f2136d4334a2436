/*
 * Stand-in for the CMS (its packages are not served here): initialization modules, service
 * configuration, localization read from the embedded lang XML of loaded assemblies, and the menu
 * provider types.
 */
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework
{
    using EPiServer.Framework.Initialization;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializableModuleAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute(Type dependency) : Attribute
    {
        public Type Dependency { get; } = dependency;
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);

        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>
    /// This engine has no members, where the CMS engine carries some, such as Locate, that modules
    /// use.
    /// </summary>
    public sealed class InitializationEngine;
}

namespace EPiServer.ServiceLocation
{
    using EPiServer.Framework;

    public sealed class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }
}

namespace EPiServer.Shell.UI
{
    using EPiServer.Framework;
    using EPiServer.Framework.Initialization;

    /// <summary>
    /// Both methods do nothing here, while the CMS module of this name initializes the shell user
    /// interface.
    /// </summary>
    public sealed class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context) { }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Shell.Modules
{
    public sealed class ProtectedModuleOptions
    {
        public List<ModuleDetails> Items { get; } = [];
    }

    public sealed class ModuleDetails
    {
        public string Name { get; set; } = string.Empty;

        public List<string> Assemblies { get; } = [];
    }
}

namespace EPiServer.Shell.Navigation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MenuProviderAttribute : Attribute;

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }

    public class MenuItem(string text, string path, string url)
    {
        public string Text { get; } = text;

        public string Path { get; } = path;

        public string Url { get; } = url;

        public Func<HttpContext, bool> IsAvailable { get; set; } = static _ => true;

        public int SortIndex { get; set; }
    }

    public class UrlMenuItem(string text, string path, string url) : MenuItem(text, path, url);
}

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// Reads &lt;languages&gt;&lt;language id="en"&gt;… files embedded in the loaded assemblies; a
    /// key such as "/plugins/x/name" is the element path under a language. Missing keys come back
    /// as the key itself.
    /// </summary>
    public sealed class LocalizationService
    {
        private static readonly Lazy<LocalizationService> Instance = new(() => new LocalizationService());
        private readonly List<XElement> _languages;

        private LocalizationService()
        {
            _languages = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly => assembly.GetManifestResourceNames()
                    .Where(name => name.Contains(".lang.", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .Select(name => XDocument.Load(assembly.GetManifestResourceStream(name)!)))
                .SelectMany(document => document.Root?.Elements("language") ?? [])
                .ToList();
        }

        public static LocalizationService Current => Instance.Value;

        public string GetString(string resourceKey)
        {
            var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var names = resourceKey.Trim('/').Split('/');
            return Find(culture) ?? Find("en") ?? resourceKey;

            string? Find(string languageId) => _languages
                .Where(language => string.Equals((string?)language.Attribute("id"), languageId, StringComparison.OrdinalIgnoreCase))
                .Select(language => names.Aggregate<string, XElement?>(language, (element, name) => element?.Element(name))?.Value)
                .FirstOrDefault(text => text is not null);
        }
    }
}
