/*
 * Stand-in for the CMS (its packages are not served here): visual-builder content, whose inline
 * blocks live in UnstructuredData rather than in the property collection.
 */
using EPiServer.Core;

namespace EPiServer.VisualBuilder;

public class ExperienceData : PageData
{
    public ContentArea? UnstructuredData { get; set; }

    public override ContentData CreateWritableClone()
    {
        var clone = (ExperienceData)base.CreateWritableClone();
        clone.UnstructuredData = (ContentArea?)UnstructuredData?.Clone();
        return clone;
    }
}
