/*
 * Adds a saved draft version to a CMS project, once per version.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Cheapskate.AITranslator.Services;

public static class ProjectItemHelper
{
    public static void SaveDraft(ProjectRepository projectRepository, int projectId, IContent content)
    {
        if (projectRepository.ListItems(projectId).Any(item => item.ContentLink == content.ContentLink))
        {
            return;
        }

        projectRepository.SaveItems([new ProjectItem(projectId, content.ContentLink)]);
    }
}
