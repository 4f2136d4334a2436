/*
 * Stand-in for the CMS host (its packages are not served here). AddCms registers the in-memory
 * repositories, runs ConfigureContainer of every [InitializableModule] in the loaded assemblies,
 * registers the [MenuProvider] classes, adds MVC with the controllers and views of the assemblies
 * that the protected modules name, and a plain cookie sign-in. MapCms maps that sign-in
 * (GET /stand-in/sign-in?user=..&roles=a,b and /stand-in/sign-out) and a plain admin menu page
 * (GET /episerver/cms/admin-menu) and a plain text view of one content item's latest version in a
 * language (GET /episerver/cms/content/{id}?language=sv), for signed-in users. Not a real identity system or CMS user interface.
 */
using System.Net;
using System.Reflection;
using System.Security.Claims;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.Web;

/// <summary>
/// Initialize and Uninitialize have empty bodies in this stub, so the module does no web start-up
/// work of its own, unlike the CMS's module of this name.
/// </summary>
public sealed class InitializationModule : IInitializableModule
{
    public void Initialize(InitializationEngine context) { }

    public void Uninitialize(InitializationEngine context) { }
}

public static class CmsHostExtensions
{
    public static WebApplicationBuilder AddCms(this WebApplicationBuilder builder)
    {
        var services = builder.Services;
        services.AddHttpContextAccessor();
        // The CMS keeps content, content types and language branches in its database, but here
        // they are singletons in memory. Data therefore lasts only as long as one service
        // provider, and each new host starts empty.
        services.AddSingleton<InMemoryContentRepository>();
        services.AddSingleton<IContentRepository>(provider => provider.GetRequiredService<InMemoryContentRepository>());
        services.AddSingleton<IContentVersionRepository>(provider => provider.GetRequiredService<InMemoryContentRepository>());
        services.AddSingleton<InMemoryContentTypeRepository>();
        services.AddSingleton<IContentTypeRepository>(provider => provider.GetRequiredService<InMemoryContentTypeRepository>());
        services.AddSingleton<InMemoryLanguageBranchRepository>();
        services.AddSingleton<ILanguageBranchRepository>(provider => provider.GetRequiredService<InMemoryLanguageBranchRepository>());
        services.AddSingleton<ProjectRepository>();

        var application = Assembly.Load(builder.Environment.ApplicationName);
        foreach (var reference in application.GetReferencedAssemblies())
        {
            Assembly.Load(reference);
        }

        var types = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => type is { IsClass: true, IsAbstract: false })
            .ToList();
        foreach (var type in types.Where(type => type.IsDefined(typeof(InitializableModuleAttribute)) && typeof(IConfigurableModule).IsAssignableFrom(type)))
        {
            ((IConfigurableModule)Activator.CreateInstance(type)!).ConfigureContainer(new ServiceConfigurationContext(services));
        }

        foreach (var type in types.Where(type => type.IsDefined(typeof(MenuProviderAttribute)) && typeof(IMenuProvider).IsAssignableFrom(type)))
        {
            services.AddSingleton(typeof(IMenuProvider), type);
        }

        // The protected-module entries name the assemblies whose controllers and views the CMS serves.
        var modules = new ProtectedModuleOptions();
        foreach (var configure in services.Where(service => !service.IsKeyedService).Select(service => service.ImplementationInstance).OfType<IConfigureOptions<ProtectedModuleOptions>>())
        {
            configure.Configure(modules);
        }

        var mvc = services.AddControllersWithViews();
        foreach (var assemblyName in modules.Items.SelectMany(module => module.Assemblies)
                     .Where(name => !mvc.PartManager.ApplicationParts.Any(part => part.Name == name)))
        {
            mvc.AddApplicationPart(Assembly.Load(assemblyName));
        }

        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
        {
            // ASP.NET Core's cookie handler redirects to a login or access-denied path by default.
            // Here an anonymous caller gets a bare 401 and a signed-in caller without the needed
            // role gets a bare 403, which the tests assert.
            options.Events.OnRedirectToLogin = context => Refuse(context.Response, StatusCodes.Status401Unauthorized);
            options.Events.OnRedirectToAccessDenied = context => Refuse(context.Response, StatusCodes.Status403Forbidden);
        });
        services.AddAuthorization();
        return builder;
    }

    public static IEndpointRouteBuilder MapCms(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/stand-in/sign-in", async (HttpContext context, string user, string? roles) =>
        {
            var claims = new List<Claim> { new(ClaimTypes.Name, user) };
            claims.AddRange((roles ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(role => new Claim(ClaimTypes.Role, role)));
            await context.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
            return Results.Text($"Signed in as {user} ({roles}).");
        });
        endpoints.MapGet("/stand-in/sign-out", async (HttpContext context) =>
        {
            await context.SignOutAsync();
            return Results.Text("Signed out.");
        });
        endpoints.MapGet("/episerver/cms/admin-menu", (HttpContext context, IEnumerable<IMenuProvider> providers) =>
        {
            var items = providers.SelectMany(provider => provider.GetMenuItems())
                .Where(item => item.IsAvailable(context))
                .OrderBy(item => item.SortIndex)
                .Select(item => $"<li><a href=\"{WebUtility.HtmlEncode(item.Url)}\">{WebUtility.HtmlEncode(item.Text)}</a> ({WebUtility.HtmlEncode(item.Path)})</li>");
            return Results.Content($"<!DOCTYPE html><html><body><h1>Admin menu</h1><ul>{string.Concat(items)}</ul></body></html>", "text/html");
        });
        endpoints.MapGet("/episerver/cms/content/{id:int}", (int id, string? language, IContentRepository repository) =>
        {
            var content = repository.Get<IContent>(new ContentReference(id), new LanguageSelector(language));
            return Results.Text(string.Join('\n', Describe(content, string.Empty)));
        }).RequireAuthorization();
        return endpoints;
    }

    private static IEnumerable<string> Describe(IContent content, string prefix)
    {
        yield return $"{prefix}Name: {content.Name} ({content.ContentLink})";
        foreach (var property in content.Property)
        {
            var lines = property.Value switch
            {
                ContentArea area => area.Items.SelectMany((item, index) => item.InlineBlock is null
                    ? [$"{prefix}{property.Name}[{index}]: {item.ContentLink}"]
                    : Describe(item.InlineBlock, $"{prefix}{property.Name}[{index}].InlineBlock.")),
                EPiServer.SpecializedProperties.LinkItemCollection links => links.Select((link, index) =>
                    $"{prefix}{property.Name}[{index}]: {link.Text} | {link.Title} | {link.Href}"),
                BlockData block => Describe(block, $"{prefix}{property.Name}."),
                _ => [$"{prefix}{property.Name}: {property.Value}"]
            };
            foreach (var line in lines)
            {
                yield return line;
            }
        }
    }

    private static Task Refuse(HttpResponse response, int statusCode)
    {
        response.StatusCode = statusCode;
        return Task.CompletedTask;
    }
}
