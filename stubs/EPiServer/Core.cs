/*
 * Stand-in for the CMS (its packages are not served here): the content model that the add-on
 * reads and writes. Content keeps its values in a property collection; writable clones copy it
 * deeply, so a change to a clone never reaches the stored copy.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

/// <summary>
/// The class is sealed here, while in the CMS PageReference derives from ContentReference.
/// </summary>
[JsonConverter(typeof(ContentReferenceJsonConverter))]
public sealed class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference EmptyReference = new(0);

    public ContentReference(int id, int workId = 0, string? providerName = null)
    {
        ID = id;
        WorkID = workId;
        ProviderName = providerName;
    }

    public int ID { get; }

    public int WorkID { get; }

    public string? ProviderName { get; }

    public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);

    public static bool IsNullOrEmpty(ContentReference? contentLink) => contentLink is null || contentLink.ID == 0;

    /// <summary>Reads "5", "5_3" (version 3) and "5__Provider".</summary>
    public static bool TryParse(string? text, out ContentReference contentLink)
    {
        contentLink = EmptyReference;
        var parts = (text ?? string.Empty).Split('_');
        if (parts.Length > 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
        {
            return false;
        }

        var workId = 0;
        if (parts.Length > 1 && parts[1].Length > 0 &&
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId))
        {
            return false;
        }

        contentLink = new ContentReference(id, workId, parts.Length > 2 ? parts[2] : null);
        return true;
    }

    public override string ToString() =>
        ID.ToString(CultureInfo.InvariantCulture)
        + (WorkID > 0 || ProviderName != null ? "_" + (WorkID > 0 ? WorkID.ToString(CultureInfo.InvariantCulture) : string.Empty) : string.Empty)
        + (ProviderName != null ? "_" + ProviderName : string.Empty);

    public bool Equals(ContentReference? other) =>
        other is not null && ID == other.ID && WorkID == other.WorkID && ProviderName == other.ProviderName;

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);

    public static bool operator ==(ContentReference? left, ContentReference? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);
}

public sealed class ContentReferenceJsonConverter : JsonConverter<ContentReference>
{
    public override ContentReference Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.Number
            ? reader.GetInt32().ToString(CultureInfo.InvariantCulture)
            : reader.GetString();
        return ContentReference.TryParse(text, out var contentLink)
            ? contentLink
            : throw new JsonException($"'{text}' is not a content reference.");
    }

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

public sealed class ContentNotFoundException(ContentReference contentLink)
    : Exception($"Content '{contentLink}' was not found.");

public sealed class AccessDeniedException(ContentReference contentLink)
    : Exception($"Access to content '{contentLink}' was denied.");

public interface IContent
{
    ContentReference ContentLink { get; set; }

    ContentReference ParentLink { get; set; }

    Guid ContentGuid { get; set; }

    string Name { get; set; }

    int ContentTypeID { get; set; }

    PropertyDataCollection Property { get; }
}

public interface ILocalizable
{
    CultureInfo? Language { get; set; }

    CultureInfo? MasterLanguage { get; set; }
}

/// <summary>Base of pages and blocks; a block saved in the repository is shared content.</summary>
public abstract class ContentData : IContent, ILocalizable, ICloneable
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;

    public Guid ContentGuid { get; set; }

    public string Name { get; set; } = string.Empty;

    public int ContentTypeID { get; set; }

    public CultureInfo? Language { get; set; }

    public CultureInfo? MasterLanguage { get; set; }

    public PropertyDataCollection Property { get; private set; } = [];

    /// <summary>Access levels by role; null takes the parent's.</summary>
    public Dictionary<string, EPiServer.Security.AccessLevel>? AccessRights { get; set; }

    /// <summary>
    /// Content is never made read-only here, and the repository hands out writable copies, whereas
    /// the CMS returns read-only instances that need this call before any change.
    /// </summary>
    public virtual ContentData CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        clone.Property = Property.Copy();
        return clone;
    }

    object ICloneable.Clone() => CreateWritableClone();
}

public class PageData : ContentData;

public class BlockData : ContentData;

public class PropertyData
{
    public string Name { get; set; } = string.Empty;

    public object? Value { get; set; }

    public bool IsLanguageSpecific { get; set; }

    public bool IsMetaData { get; set; }

    public bool IsReadOnly { get; set; }

    public PropertyData Copy()
    {
        var copy = (PropertyData)MemberwiseClone();
        copy.Value = Value is ICloneable cloneable ? cloneable.Clone() : Value;
        return copy;
    }
}

/// <summary>
/// These subclasses only mark a property type and add no value handling, unlike their CMS
/// counterparts.
/// </summary>
public class PropertyUrl : PropertyData;
public class PropertyDate : PropertyData;
public class PropertyGuid : PropertyData;
public class PropertyLanguage : PropertyData;
public class PropertyTimeSpan : PropertyData;
public class PropertyBlob : PropertyData;

public sealed class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _properties = [];

    public PropertyData? this[string name] =>
        _properties.FirstOrDefault(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(PropertyData property) => _properties.Add(property);

    public PropertyDataCollection Copy()
    {
        var copy = new PropertyDataCollection();
        _properties.ForEach(property => copy.Add(property.Copy()));
        return copy;
    }

    public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ContentArea : ICloneable
{
    public IList<ContentAreaItem> Items { get; set; } = new List<ContentAreaItem>();

    public object Clone() => new ContentArea
    {
        Items = Items.Select(item => new ContentAreaItem
        {
            ContentLink = item.ContentLink,
            ContentGuid = item.ContentGuid,
            InlineBlock = (BlockData?)item.InlineBlock?.CreateWritableClone()
        }).ToList()
    };
}

public sealed class ContentAreaItem
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public Guid ContentGuid { get; set; }

    public BlockData? InlineBlock { get; set; }
}

/// <summary>
/// The markup is kept as one string with no fragments, where the CMS parses it into a fragment
/// collection.
/// </summary>
public sealed class XhtmlString(string html)
{
    public string ToHtmlString() => html;

    public override string ToString() => html;
}

/// <summary>Without a language the master language is read (there is no request language here).</summary>
public sealed class LanguageSelector(string? languageBranch)
{
    public string? LanguageBranch { get; } = languageBranch;

    public static LanguageSelector AutoDetect() => new(null);
}
