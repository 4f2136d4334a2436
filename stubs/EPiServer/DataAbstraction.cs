/*
 * Stand-in for the CMS (its packages are not served here): in-memory content type, version,
 * language branch and project repositories.
 */
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public sealed class ContentType
{
    public int ID { get; set; }

    public string Name { get; set; } = string.Empty;

    public List<PropertyDefinition> PropertyDefinitions { get; set; } = [];
}

public sealed class PropertyDefinition
{
    public string Name { get; set; } = string.Empty;
}

public interface IContentTypeRepository
{
    ContentType? Load(int id);
}

public sealed class InMemoryContentTypeRepository : IContentTypeRepository
{
    private readonly List<ContentType> _contentTypes = [];

    public ContentType? Load(int id)
    {
        lock (_contentTypes)
        {
            return _contentTypes.FirstOrDefault(contentType => contentType.ID == id);
        }
    }

    public void Save(ContentType contentType)
    {
        lock (_contentTypes)
        {
            _contentTypes.RemoveAll(item => item.ID == contentType.ID);
            _contentTypes.Add(contentType);
        }
    }
}

public sealed record ContentVersion(ContentReference ContentLink, string LanguageBranch);

public interface IContentVersionRepository
{
    ContentVersion? LoadPublished(ContentReference contentLink, string language);
}

public sealed class LanguageBranch(string languageId, bool enabled = true)
{
    public string LanguageID { get; } = languageId;

    public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo(languageId);

    public string Name => Culture.EnglishName;

    public bool Enabled { get; } = enabled;
}

/// <summary>
/// Only ListEnabled is here, where the CMS interface also lists all branches and loads single ones.
/// </summary>
public interface ILanguageBranchRepository
{
    IList<LanguageBranch> ListEnabled();
}

public sealed class InMemoryLanguageBranchRepository : ILanguageBranchRepository
{
    private readonly List<LanguageBranch> _branches = [];

    public IList<LanguageBranch> ListEnabled()
    {
        lock (_branches)
        {
            return _branches.Where(branch => branch.Enabled).ToList();
        }
    }

    public void Save(LanguageBranch branch)
    {
        lock (_branches)
        {
            _branches.Add(branch);
        }
    }
}

public sealed class Project
{
    public int ID { get; set; }

    public string Name { get; set; } = string.Empty;
}

public sealed class ProjectItem(int projectId, ContentReference contentLink)
{
    public int ProjectID { get; } = projectId;

    public ContentReference ContentLink { get; } = contentLink;
}

public class ProjectRepository
{
    private readonly List<Project> _projects = [];
    private readonly List<ProjectItem> _items = [];

    public virtual IEnumerable<Project> List()
    {
        lock (_projects)
        {
            return _projects.ToList();
        }
    }

    public virtual Project? Get(int id)
    {
        lock (_projects)
        {
            return _projects.FirstOrDefault(project => project.ID == id);
        }
    }

    /// <summary>
    /// Only a project with ID 0 is stored, under the next free ID, and a changed existing project
    /// is not saved, unlike in the CMS.
    /// </summary>
    public virtual void Save(Project project)
    {
        lock (_projects)
        {
            if (project.ID == 0)
            {
                project.ID = _projects.Count == 0 ? 1 : _projects.Max(item => item.ID) + 1;
                _projects.Add(project);
            }
        }
    }

    public virtual IEnumerable<ProjectItem> ListItems(int projectId)
    {
        lock (_projects)
        {
            return _items.Where(item => item.ProjectID == projectId).ToList();
        }
    }

    public virtual void SaveItems(IEnumerable<ProjectItem> items)
    {
        lock (_projects)
        {
            _items.AddRange(items);
        }
    }
}
