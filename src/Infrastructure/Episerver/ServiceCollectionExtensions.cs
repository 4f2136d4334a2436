/*
 * Registers the translator's services with the container: the protected-module entry, settings and
 * key protection, the translation providers and client, the job queue and store, and Hangfire with
 * SQL Server storage and a background server in this process. The Hangfire configuration callback
 * is deferred, so the connection string and filters are resolved only when Hangfire's
 * configuration is first built.
 */
using System;
using System.Linq;
using EPiServer.Shell.Modules;
using Hangfire;
using Hangfire.SqlServer;
using Cheapskate.AITranslator.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cheapskate.AITranslator.Infrastructure.Episerver;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCheapskateAiTranslator(this IServiceCollection services)
    {
        services.Configure<ProtectedModuleOptions>(options =>
        {
            // Checking the name first keeps repeated calls from adding a duplicate module entry.
            if (!options.Items.Any(item => item.Name.Equals("Cheapskate.AITranslator", StringComparison.OrdinalIgnoreCase)))
            {
                options.Items.Add(new ModuleDetails
                {
                    Name = "Cheapskate.AITranslator",
                    Assemblies = { "Cheapskate.AITranslator" }
                });
            }
        });

        // Only the language-version service is scoped; the other services are singletons, except
        // the job processor.
        services.AddScoped<ILanguageVersionCreationService, LanguageVersionCreationService>();
        services.AddSingleton<AiTranslationApiKeyProtector>();
        services.AddSingleton<IAiTranslationSettingsService, AiTranslationSettingsService>();
        // All five providers share one interface. Resolving IEnumerable<IAiTranslationProvider>
        // yields all of them in this order, while resolving a single instance yields the last one
        // registered.
        services.AddSingleton<IAiTranslationProvider, GeminiTranslationProviderClient>();
        services.AddSingleton<IAiTranslationProvider, AzureTranslationProviderClient>();
        services.AddSingleton<IAiTranslationProvider, DeepLTranslationProviderClient>();
        services.AddSingleton<IAiTranslationProvider, GroqTranslationProviderClient>();
        services.AddSingleton<IAiTranslationProvider, OtherTranslationProviderClient>();
        services.AddSingleton<IAiTranslationClient, AiTranslationClient>();
        services.AddSingleton<AiTranslationJobStore>();
        services.AddSingleton<AiTranslationJobQueue>();
        // Forwards the interface to the concrete singleton, so both resolve to the same queue
        // instance.
        services.AddSingleton<ITranslationJobQueue>(provider =>
            provider.GetRequiredService<AiTranslationJobQueue>());
        // Transient, so each resolution gets a new processor instance.
        services.AddTransient<AiTranslationJobProcessor>();
        services.AddSingleton<AiTranslationJobMetadataFilter>();
        services.AddSingleton<AiTranslationJobTerminalFailureFilter>();
        services.AddHangfire((serviceProvider, configuration) =>
        {
            var connectionString = serviceProvider.GetRequiredService<IConfiguration>()
                .GetConnectionString("EPiServerDB");
            // The exception surfaces when Hangfire configuration is built, not when this method
            // runs.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("The EPiServerDB connection string is required for persistent AI translation jobs.");
            }

            configuration.UseSqlServerStorage(connectionString);
            // Filters come from the container, so Hangfire uses the same singleton instances
            // registered above, applied globally to every job.
            configuration.UseFilter(serviceProvider.GetRequiredService<AiTranslationJobMetadataFilter>());
            configuration.UseFilter(serviceProvider.GetRequiredService<AiTranslationJobTerminalFailureFilter>());
        });
        services.AddHangfireServer();
        // Provides IHttpClientFactory for consumers such as the provider clients.
        services.AddHttpClient();
        return services;
    }
}
