using System;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DQuickEdit.Plant;

internal static class DrawingLinkedPropertyWriter
{
    /// <summary>
    /// Writes a Plant property through the drawing object or row the
    /// editor displayed. Rows that are not owner-backed are only written
    /// through a weld row linked to the selected drawing object; anything
    /// else is refused.
    /// </summary>
    public static void SetProperties(
        IQuickEditPropertyTarget target,
        StringCollection names,
        StringCollection values,
        bool overrideAcquired = false)
    {
        // The override switch runs before any value is written, so an acquired property accepts
        // the new value instead of keeping the inherited one.
        if (overrideAcquired)
            SetNativeOverride(target, names);

        if (target.WritesByRowId)
        {
            if (target.CanWriteThroughOwnerObject)
            {
                target.Dlm.SetProperties(target.RowId, names, values);
                VerifyRowValues(target, names, values);
                return;
            }

            // A single weld-number write may go through a weld row that is
            // linked to the selected drawing object itself.
            if (names.Count == 1 &&
                LinkedWeldObjectResolver.TryResolveForWrite(target, names[0] ?? string.Empty,
                    out var linkedWeldObject))
            {
                target.Dlm.SetProperties(linkedWeldObject, names, values);
                // Verification reads the editor's RowId, the weld row, not the drawing object the
                // write went through, so a value that landed elsewhere is caught.
                VerifyRowValues(target, names, values);
                return;
            }

            // Row-backed targets with neither an owner object nor a linked weld row are refused
            // rather than written blind.
            throw new InvalidOperationException(
                "This property belongs to a non-graphical Plant row that Quick Edit cannot safely update.");
        }

        if (target.ObjectId.IsNull)
            throw new InvalidOperationException("The selected Plant object is no longer available.");

        // Object-backed targets are written without read-back verification.
        target.Dlm.SetProperties(target.ObjectId, names, values);
    }

    private static void SetNativeOverride(
        IQuickEditPropertyTarget target,
        StringCollection names)
    {
        // Switch each named property of the target row to Override mode
        // and confirm that Plant kept it.
        foreach (string propertyName in names)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                continue;

            var status = target.Project.GetAcquisitionStatus(
                target.RowId, propertyName);
            // Properties already in Override mode are left as they are; blank names are skipped
            // above.
            if (status == AcquisitionStatus.INHERITANCE_OVERRIDE)
                continue;

            if (status == AcquisitionStatus.NOT_OVERRIDABLE)
                throw new InvalidOperationException(
                    $"Plant reports '{propertyName}' as not overridable.");

            bool switched = target.Project.SetAcquisitionStatus(
                target.RowId,
                propertyName,
                AcquisitionStatus.INHERITANCE_OVERRIDE);
            if (!switched)
                throw new InvalidOperationException(
                    $"Plant refused to switch '{propertyName}' to Override mode.");

            // The status is read back because a successful switch call alone is not taken as proof
            // that Plant kept Override mode.
            var verified = target.Project.GetAcquisitionStatus(
                target.RowId, propertyName);
            if (verified != AcquisitionStatus.INHERITANCE_OVERRIDE)
                throw new InvalidOperationException(
                    $"Plant did not persist Override mode for '{propertyName}'.");
        }
    }

    /// <summary>
    /// Read the written properties back from the target's row and compare
    /// Plant's rendering with Quick Edit's value. This verifies the exact
    /// RowId selected by the editor.
    /// </summary>
    private static void VerifyRowValues(
        IQuickEditPropertyTarget target,
        StringCollection names,
        StringCollection values)
    {
        var table = target.Dlm.GetPnPDatabase()?.Tables[target.ClassName];
        if (table is null)
            throw new InvalidOperationException(
                $"Related table {target.ClassName} is unavailable for write verification.");
        // The row is looked up by PnPID, so exactly the row the editor showed is checked.
        var row = table.Select($"PnPID={target.RowId}").FirstOrDefault();
        if (row is null)
            throw new InvalidOperationException(
                $"Related {target.ClassName} row #{target.RowId} is unavailable for write verification.");

        for (int i = 0; i < names.Count; i++)
        {
            string propertyName = names[i] ?? "";
            string expected = values[i] ?? "";
            // A missing or null cell reads as empty, so writing an empty string to a null column
            // passes; otherwise the comparison is exact and case-sensitive.
            string actual = row[propertyName]?.ToString() ?? "";
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"Plant did not route '{propertyName}' through the selected drawing object " +
                    $"to {target.ClassName} row #{target.RowId}; expected '{expected}', read back '{actual}'.");
        }
    }
}

/// <summary>
/// Finds the link between one drawing object and a weld row: the weld
/// row's linked objects are searched for the selected drawing object,
/// either by DWG id and handle or by converting back to its ObjectId.
/// Only weld-number properties of weld classes are supported.
/// </summary>
internal static class LinkedWeldObjectResolver
{
    /// <summary>
    /// Same check as the write path, used to decide ahead of time whether a weld-number write
    /// through a linked weld row is possible.
    /// </summary>
    public static bool CanWrite(
        DataLinksManager dlm,
        Autodesk.AutoCAD.DatabaseServices.ObjectId drawingObjectId,
        int sourceRowId,
        int weldRowId,
        string className,
        string propertyName)
        => IsSupportedTarget(drawingObjectId, sourceRowId, weldRowId, className, propertyName) &&
           TryResolve(dlm, drawingObjectId, weldRowId, out _);

    public static bool TryResolveForWrite(
        IQuickEditPropertyTarget target,
        string propertyName,
        out PpObjectId linkedWeldObject)
    {
        linkedWeldObject = default;
        return IsSupportedTarget(target.ObjectId, target.SourceRowId, target.RowId,
                target.ClassName, propertyName) &&
            TryResolve(target.Dlm, target.ObjectId, target.RowId, out linkedWeldObject);
    }

    private static bool IsSupportedTarget(
        Autodesk.AutoCAD.DatabaseServices.ObjectId drawingObjectId,
        int sourceRowId, int weldRowId, string className, string propertyName)
    {
        // The weld row must be a separate row from the source row, the class name must contain
        // "weld", and the property must normalize to "weldnumber", so "Weld Number" and
        // "WELD_NUMBER" both qualify.
        return !drawingObjectId.IsNull && weldRowId > 0 && weldRowId != sourceRowId &&
            Normalize(className).Contains("weld", StringComparison.Ordinal) &&
            Normalize(propertyName) == "weldnumber";
    }

    private static bool TryResolve(
        DataLinksManager dlm,
        Autodesk.AutoCAD.DatabaseServices.ObjectId drawingObjectId,
        int weldRowId,
        out PpObjectId linkedWeldObject)
    {
        linkedWeldObject = default;
        try
        {
            var drawingObject = dlm.MakeAcPpObjectId(drawingObjectId);
            using var weldObjects = dlm.FindAcPpObjectIds(weldRowId, true);
            foreach (PpObjectId weldObject in weldObjects)
            {
                if (weldObject.IsNull)
                    continue;
                if (weldObject.DwgId == drawingObject.DwgId &&
                    weldObject.dbHandle == drawingObject.dbHandle)
                {
                    linkedWeldObject = weldObject;
                    return true;
                }

                try
                {
                    if (dlm.MakeAcDbObjectId(weldObject, drawingObjectId.Database) ==
                        drawingObjectId)
                    {
                        linkedWeldObject = weldObject;
                        return true;
                    }
                }
                catch
                {
                    continue;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased; a null value becomes empty. Example:
    /// "Weld_Number" gives "weldnumber".
    /// </summary>
    private static string Normalize(string value)
        => new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(value ?? string.Empty, char.IsLetterOrDigit),
            char.ToLowerInvariant)));
}
