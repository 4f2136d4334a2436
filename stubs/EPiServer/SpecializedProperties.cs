/*
 * Stand-in for the CMS (its packages are not served here): link collections and the specialized
 * property types that the add-on checks for.
 */
using EPiServer.Core;

namespace EPiServer.SpecializedProperties;

public sealed class LinkItem : ICloneable
{
    public string? Href { get; set; }

    public string? Text { get; set; }

    public string? Title { get; set; }

    public object Clone() => MemberwiseClone();
}

public sealed class LinkItemCollection : List<LinkItem>, ICloneable
{
    public object Clone()
    {
        var clone = new LinkItemCollection();
        clone.AddRange(this.Select(link => (LinkItem)link.Clone()));
        return clone;
    }
}

public class PropertyDropDownList : PropertyData;
public class PropertyAppSettings : PropertyData;
public class PropertyAppSettingsMultiple : PropertyData;
public class PropertyCheckBoxList : PropertyData;
public class PropertySelector : PropertyData;
