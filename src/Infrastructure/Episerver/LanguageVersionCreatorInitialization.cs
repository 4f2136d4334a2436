/*
 * CMS initialization module that runs after the Shell UI and Web initialization modules. While the
 * container is being configured, it registers all of the add-on's services. Its start and stop
 * hooks do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Shell.UI;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Cheapskate.AITranslator.Services;

namespace Cheapskate.AITranslator.Infrastructure.Episerver;

/// <summary>
/// Registers Optimizely services after CMS dependencies are available.
/// </summary>
[InitializableModule]
[ModuleDependency(typeof(global::EPiServer.Shell.UI.InitializationModule))]
[ModuleDependency(typeof(global::EPiServer.Web.InitializationModule))]
public class LanguageVersionCreatorInitialization : IConfigurableModule, IInitializableModule
{
    /// <summary>
    /// Registration happens here, before the container is built, because services cannot be added
    /// once initialization starts.
    /// </summary>
    public void ConfigureContainer(ServiceConfigurationContext context) =>
        context.Services.AddCheapskateAiTranslator();

    public void Initialize(InitializationEngine context) { }

    public void Uninitialize(InitializationEngine context) { }
}
