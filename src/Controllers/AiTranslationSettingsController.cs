/*
 * Admin-only settings endpoints for AI translation. Index renders the stored settings with API
 * keys masked. Save validates the active provider choice and persists page-level settings, while
 * keeping the stored provider configurations. SaveProvider and DeleteProvider are JSON endpoints
 * that add, update or remove a single provider's credentials. Each action re-reads the settings
 * service, so later steps see the result of earlier ones, and every state-changing action requires
 * an antiforgery token.
 */
using System;
using System.Linq;
using Cheapskate.AITranslator.Models;
using Cheapskate.AITranslator.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Cheapskate.AITranslator.Controllers;

/// <summary>
/// Stores Admin tools settings for page-translation processing.
/// </summary>
[Authorize(Roles = "CmsAdmins,Administrators")]
[Route("cheapskate/ai-translator/settings")]
public sealed class AiTranslationSettingsController : Controller
{
    private readonly IAiTranslationSettingsService _settings;
    private readonly ILogger<AiTranslationSettingsController> _logger;

    public AiTranslationSettingsController(
        IAiTranslationSettingsService settings,
        ILogger<AiTranslationSettingsController> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    [HttpGet]
    public IActionResult Index()
    {
        var model = _settings.GetSettingsPage();
        // Stored keys are replaced with a placeholder before the model reaches the view.
        MaskApiKeys(model);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult Save(AiTranslationSettingsPageModel settings)
    {
        // Stored state is the reference for which providers have configurations; the posted form
        // is not trusted for that.
        var saved = _settings.GetSettingsPage();
        var providerIsConfigured = saved.ProviderConfigurations.Any(configuration =>
            configuration.ProviderId == settings.ProviderId);
        // An empty ProviderId skips this check; only a named provider without a saved
        // configuration is an error.
        if (!string.IsNullOrEmpty(settings.ProviderId) && !providerIsConfigured)
        {
            ModelState.AddModelError(nameof(settings.ProviderId), "Add a configuration for the selected provider.");
        }

        // Enabling requires a provider, but saving with translation disabled and no provider is
        // allowed.
        if (settings.Enabled && string.IsNullOrEmpty(settings.ProviderId))
        {
            ModelState.AddModelError(nameof(settings.ProviderId), "Add a configuration for the selected provider before enabling AI translation.");
        }

        if (!ModelState.IsValid)
        {
            // The redisplayed page takes its provider lists from storage and masks the keys again.
            settings.ProviderConfigurations = saved.ProviderConfigurations;
            settings.AvailableProviders = saved.AvailableProviders;
            MaskApiKeys(settings);
            return View("Index", settings);
        }

        // Logs only whether a key or region is present, never the values themselves.
        _logger.LogInformation(
            "Saving AI translation settings: provider {Provider}, API key configured {ApiKeyConfigured}, Azure region configured {RegionConfigured}",
            settings.ProviderId,
            saved.ProviderConfigurations.Any(configuration =>
                configuration.ProviderId == settings.ProviderId
                && !string.IsNullOrWhiteSpace(configuration.ApiKey)),
            saved.ProviderConfigurations.Any(configuration =>
                configuration.ProviderId == settings.ProviderId
                && !string.IsNullOrWhiteSpace(configuration.AzureRegion)));
        // Overwriting the posted configurations with the stored ones means this action cannot
        // change credentials; only SaveProvider does.
        settings.ProviderConfigurations = saved.ProviderConfigurations;
        _settings.Save(settings);
        // Re-reads the runtime view so the log shows the provider and validity the service reports
        // after saving.
        var runtimeSettings = _settings.Get();
        _logger.LogInformation(
            "AI translation settings saved: provider {Provider}, provider configuration valid {ProviderConfigured}",
            runtimeSettings.ProviderId,
            runtimeSettings.IsConfigured);

        // Redirects after a successful post, so refreshing the page does not resubmit the form.
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Saves one provider credential set without changing the active provider.
    /// </summary>
    [HttpPost("providers")]
    [ValidateAntiForgeryToken]
    public IActionResult SaveProvider([FromForm] AiTranslationProviderConfigurationModel configuration)
    {
        if (configuration is null)
        {
            return BadRequest(new { message = "Select a valid AI translation provider." });
        }

        // Validation errors go only to the log; the client gets a generic message.
        if (!ModelState.IsValid)
        {
            _logger.LogWarning(
                "Provider configuration form validation failed for {ProviderId}: {ValidationErrors}",
                configuration.ProviderId,
                string.Join(
                    "; ",
                    ModelState.Values
                        .SelectMany(value => value.Errors)
                        .Select(error => error.ErrorMessage)));
            return BadRequest(new
            {
                message = "The provider configuration contains invalid values."
            });
        }

        var saved = _settings.GetSettingsPage();
        // Unknown provider IDs are rejected before anything is stored.
        if (!saved.AvailableProviders.Any(provider => provider.Id == configuration.ProviderId))
        {
            _logger.LogWarning(
                "Provider configuration request referenced an unavailable provider ID: {ProviderId}",
                configuration.ProviderId);
            return BadRequest(new { message = "Select a valid AI translation provider." });
        }

        var existing = saved.ProviderConfigurations
            .FirstOrDefault(item => item.ProviderId == configuration.ProviderId);
        // The placeholder echoed back from a masked form means "keep the current key". With no
        // saved configuration it becomes empty instead of storing the placeholder literally.
        if (configuration.ApiKey == "********")
        {
            configuration.ApiKey = existing?.ApiKey ?? string.Empty;
        }
        // Each text field is trimmed, and null becomes empty, so stored values never carry
        // surrounding whitespace.
        configuration.ApiKey = configuration.ApiKey?.Trim() ?? string.Empty;
        configuration.AzureRegion = configuration.AzureRegion?.Trim() ?? string.Empty;
        configuration.Endpoint = configuration.Endpoint?.Trim() ?? string.Empty;
        configuration.Model = configuration.Model?.Trim() ?? string.Empty;

        _settings.SaveProviderConfiguration(configuration);
        // Reads the entry back, so the response reflects what the service actually stored.
        var savedConfiguration = _settings.GetSettingsPage().ProviderConfigurations
            .First(item => item.ProviderId == configuration.ProviderId);
        _logger.LogInformation(
            "Saved AI translation provider configuration for {Provider}; API key configured {ApiKeyConfigured}, Azure region configured {RegionConfigured}",
            savedConfiguration.ProviderId,
            !string.IsNullOrWhiteSpace(savedConfiguration.ApiKey),
            !string.IsNullOrWhiteSpace(savedConfiguration.AzureRegion));
        return Ok(new
        {
            providerId = savedConfiguration.ProviderId,
            apiKey = string.IsNullOrWhiteSpace(savedConfiguration.ApiKey) ? string.Empty : "********",
            endpoint = savedConfiguration.Endpoint,
            azureRegion = savedConfiguration.AzureRegion,
            model = savedConfiguration.Model,
            maxInputTokens = savedConfiguration.MaxInputTokens,
            maxOutputTokens = savedConfiguration.MaxOutputTokens
        });
    }

    /// <summary>
    /// Removes one saved provider credential set and promotes another if needed.
    /// </summary>
    [HttpDelete("providers/{providerId}")]
    [ValidateAntiForgeryToken]
    public IActionResult DeleteProvider(string providerId)
    {
        // Only providers in the available list can be deleted; any other ID gets a 400, and
        // success returns 204 with no body.
        var availableProvider = _settings.GetSettingsPage().AvailableProviders
            .Any(provider => provider.Id == providerId);
        if (!availableProvider)
        {
            return BadRequest(new { message = "Select a valid AI translation provider." });
        }

        _settings.DeleteProviderConfiguration(providerId);
        _logger.LogInformation("Deleted AI translation provider configuration for {ProviderId}", providerId);
        return NoContent();
    }

    private static void MaskApiKeys(AiTranslationSettingsPageModel settings)
    {
        foreach (var configuration in settings.ProviderConfigurations)
        {
            // Blank keys stay blank, so only configured keys show the placeholder.
            if (!string.IsNullOrWhiteSpace(configuration.ApiKey))
            {
                configuration.ApiKey = "********";
            }
        }
    }
}
