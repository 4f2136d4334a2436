/*
 * Adds one Admin tools menu entry that links to the translator settings controller's route, with
 * its label read from the localization resource at the given key.
 */
using System.Collections.Generic;
using EPiServer.Framework.Localization;
using EPiServer.Shell.Navigation;

namespace Cheapskate.AITranslator.Infrastructure.Episerver;

/// <summary>
/// Adds the AI Translation settings page to the Admin tools menu.
/// </summary>
[MenuProvider]
public sealed class AiTranslationMenuProvider : IMenuProvider
{
    public IEnumerable<MenuItem> GetMenuItems() => [
        new UrlMenuItem(
            LocalizationService.Current.GetString("/plugins/cheapskateaitranslator/displayname"),
            "/global/cms/cheapskate-ai-translator-settings",
            "/cheapskate/ai-translator/settings")
        {
            // The entry is offered in every menu context; access to the page itself is enforced by
            // the controller's role check.
            IsAvailable = static context => true,
            SortIndex = 1000
        }
    ];
}
