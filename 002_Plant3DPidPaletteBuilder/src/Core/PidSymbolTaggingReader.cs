using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using Plant3DPidPaletteBuilder.Models;
namespace Plant3DPidPaletteBuilder.Core;
/// <summary>
/// Resolves whether a project class supplies a tag format through its class hierarchy.
/// </summary>
static class PidSymbolTaggingReader
{
    /// <summary>
    /// Reads the effective tagging mode and associated tag format name for a graphical
    /// style, walking its data-link class hierarchy from the most specific table upward
    /// until a <c>TagFormatName</c> attribute is found; classes whose symbols carry no
    /// format return <see cref="PidTaggingStatus.MissingFormat"/>.
    /// </summary>
    /// <param name="project">The active Plant 3D project.</param>
    /// <param name="database">The project's data-link database.</param>
    /// <param name="style">The graphical style whose class hierarchy will be walked.</param>
    /// <returns>
    /// A two-tuple of the resolved <see cref="PidTaggingStatus"></see> and the
    /// name of the inherited tag format, when one exists.
    /// </returns>
    /// <remarks>
    /// The function is best-effort: any underlying API exception (for example, missing
    /// class metadata or a data-link read failure) collapses the result to
    /// <see cref="PidTaggingStatus.Unavailable"></see>.
    /// </remarks>
    internal static (PidTaggingStatus Status, string TagFormatName) Read(
        Project project,
        PnPDatabase database,
        Style style)
    {
        try
        {
            // Untagged styles need no format and skip the class lookup entirely.
            if (style.TagType == TagType.Untagged)
                return (PidTaggingStatus.NotRequired, "");
            // Tag types other than Numeric or ByAssignment are reported as unavailable, not as
            // missing a format.
            if (style.TagType != TagType.Numeric
                && style.TagType != TagType.ByAssignment)
                return (PidTaggingStatus.Unavailable, "");
            PnPTable? table = database.Tables[style.ClassName];
            if (table is null)
                return (PidTaggingStatus.Unavailable, "");
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
            // The visited set guards against base-table cycles. The first table carrying a
            // non-blank TagFormatName wins, even if a base class defines a different one.
            while (table is not null && visited.Add(table.Name))
            {
                string? tagFormatName;
                try
                {
                    // A failed attribute read counts as no value, and the walk continues to the
                    // base class.
                    tagFormatName = table.GetTableAttributeValue("TagFormatName")?.Trim();
                }
                catch
                {
                    tagFormatName = null;
                }
                if (!string.IsNullOrWhiteSpace(tagFormatName))
                {
                    project.GetTagFormat(tagFormatName, out string format, out _);
                    // A format name whose definition resolves to empty text still returns that
                    // name, but flags the user to be prompted.
                    PidTaggingStatus status = string.IsNullOrWhiteSpace(format)
                        ? PidTaggingStatus.PromptUser
                        : PidTaggingStatus.Ready;
                    return (status, tagFormatName);
                }
                table = table.BaseTable;
            }
            // Reached when no table up to the root names a format.
            return (PidTaggingStatus.MissingFormat, "");
        }
        catch
        {
            return (PidTaggingStatus.Unavailable, "");
        }
    }
}
