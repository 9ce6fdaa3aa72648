/*
 * Writes changed tag properties through a drawing object with DataLinksManager.SetProperties, then
 * reads them back from the expected row. A write is refused when the object is null or erased, or
 * when its row is neither the expected row nor linked to the expected line group as its only line
 * group. That line-group test works through relationships: CollectLinkedLineGroups gathers the
 * line-group rows linked to the object's row, and IsRelatedLineGroupGateway accepts only a single
 * match equal to the expected row. The GatewayFailure flag marks refusals and failed readbacks
 * reached through a line group. VerifyStoredTag and CanUseAsLineGroupGateway are separate checks
 * that callers can run before or after a write.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AssigntagExtended.Plant
{
    /// <summary>
    /// Writes tag properties only through a valid drawing object and verifies them afterwards.
    /// Non-graphical rows are not written.
    /// </summary>
    public static class TagAssigner
    {
        /// <summary>
        /// On failure, WrittenColumns is empty. GatewayFailure is true for refused writes and for
        /// readback failures through a line group, and false for a readback failure on a direct row
        /// or for any other exception.
        /// </summary>
        public record AssignResult(
            bool Success,
            string? ErrorMessage,
            IReadOnlyList<string> WrittenColumns,
            bool GatewayFailure = false);

        /// <summary>Writes the changed properties through the drawing object, then verifies them.</summary>
        public static AssignResult ApplyChanges(
            DataLinksManager dlm,
            ObjectId objectId,
            int expectedRowId,
            IDictionary<string, string> newValues,
            IDictionary<string, string> originalValues)
        {
            var propertyNames  = new StringCollection();
            var propertyValues = new StringCollection();
            var writtenColumns = new List<string>();

            // Only values that differ, compared ordinally with null treated as empty, are written.
            // A property missing from originalValues counts as empty, so an empty new value for it
            // is skipped.
            foreach (KeyValuePair<string, string> pair in newValues)
            {
                string propertyName = pair.Key;
                string newValue = pair.Value;

                originalValues.TryGetValue(propertyName, out string? oldValue);

                if (string.Equals(
                        oldValue ?? string.Empty,
                        newValue ?? string.Empty,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                propertyNames.Add(propertyName);
                propertyValues.Add(newValue ?? string.Empty);
                writtenColumns.Add(propertyName);
            }

            // With no changes, the method succeeds without touching the drawing object.
            if (writtenColumns.Count == 0)
                return new AssignResult(true, null, writtenColumns);

            try
            {
                // Rows without a drawing object are not written.
                if (objectId.IsNull || objectId.IsErased)
                {
                    return new AssignResult(
                        false,
                        "This tag belongs to a non-graphical Plant row. " +
                        "Direct project-database writes are disabled.",
                        Array.Empty<string>(),
                        true);
                }

                // A different row is accepted only when the expected row is the single line group
                // related to the object's row.
                int drawingRowId = dlm.FindAcPpRowId(objectId);
                if (drawingRowId <= 0 ||
                    (drawingRowId != expectedRowId &&
                     !IsRelatedLineGroupGateway(dlm, drawingRowId, expectedRowId)))
                {
                    return new AssignResult(
                        false,
                        "The tag row is not represented by the selected drawing object. " +
                        "Direct project-database writes are disabled.",
                        Array.Empty<string>(),
                        true);
                }

                // Names and values are parallel collections: index i of one matches index i of the
                // other.
                dlm.SetProperties(objectId, propertyNames, propertyValues);

                // Read every written field back from the expected row and compare it exactly.
                try
                {
                    VerifyExpectedRowValues(dlm, expectedRowId, propertyNames, propertyValues);
                }
                catch (GatewayWriteVerificationException verificationError)
                    when (drawingRowId == expectedRowId)
                {
                    return new AssignResult(
                        false,
                        verificationError.Message,
                        Array.Empty<string>(),
                        false);
                }

                return new AssignResult(true, null, writtenColumns);
            }
            catch (GatewayWriteVerificationException gatewayError)
            {
                return new AssignResult(
                    false,
                    gatewayError.Message,
                    Array.Empty<string>(),
                    true);
            }
            catch (Exception ex)
            {
                // Any other error returns its message with GatewayFailure left false.
                return new AssignResult(false, ex.Message, Array.Empty<string>());
            }
        }

        /// <summary>Reads back the stored tag of a row and compares it with the expected tag.</summary>
        public static bool VerifyStoredTag(
            DataLinksManager dlm,
            int rowId,
            string expectedTag,
            out string? storedTag,
            out string? error)
        {
            storedTag = null;
            error = null;

            try
            {
                // Only the Tag property of the row is requested, so exactly one value must come
                // back.
                StringCollection stored = dlm.GetProperties(
                    rowId,
                    new StringCollection { "Tag" },
                    true);

                if (stored == null || stored.Count != 1)
                    throw new InvalidOperationException("Plant did not return the stored Tag for verification.");

                storedTag = stored[0] ?? string.Empty;
                // A blank tag, or one still containing '?', counts as unresolved. For example,
                // "P-?01" fails before any comparison. A differing tag fails only when an expected
                // tag is given, and case is ignored.
                if (string.IsNullOrWhiteSpace(storedTag) || storedTag.Contains("?"))
                    error = $"Plant's stored Tag is still unresolved: '{storedTag}'.";
                else if (expectedTag != null &&
                         !string.Equals(storedTag, expectedTag, StringComparison.OrdinalIgnoreCase))
                {
                    error = $"Plant's stored Tag '{storedTag}' differs from the requested tag '{expectedTag}'.";
                }

                return error == null;
            }
            catch (Exception ex)
            {
                error = "Could not verify Plant's stored Tag: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks that the drawing object's row is related to exactly one line group, the expected one.
        /// </summary>
        public static bool CanUseAsLineGroupGateway(
            DataLinksManager dlm,
            ObjectId objectId,
            int expectedRowId,
            out string error)
        {
            error = string.Empty;
            try
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    error = "the drawing object is no longer available";
                    return false;
                }

                int objectRowId = dlm.FindAcPpRowId(objectId);
                if (objectRowId <= 0)
                {
                    error = "Plant 3D did not return a row for the drawing object";
                    return false;
                }

                if (!IsRelatedLineGroupGateway(dlm, objectRowId, expectedRowId))
                {
                    error =
                        $"Plant's relationships do not identify line group #{expectedRowId} " +
                        $"as the single line group for drawing row #{objectRowId}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static bool IsRelatedLineGroupGateway(
            DataLinksManager dlm,
            int objectRowId,
            int expectedRowId)
        {
            try
            {
                // Keeps only letters and digits, lowercased, so "P3d_Line Group" becomes
                // "p3dlinegroup". A null class name becomes an empty string, which is not in the
                // accepted list.
                string expectedClass = new string(
                    dlm.GetObjectClassname(expectedRowId) is {} destinationClass
                        ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(destinationClass, char.IsLetterOrDigit), char.ToLowerInvariant))
                        : Array.Empty<char>());
                if (expectedClass is not ("pipelinegroup" or "pipelinegroups" or
                    "p3dlinegroup" or "p3dlinegroups" or
                    "signallinegroup" or "signallinegroups"))
                {
                    return false;
                }

                var database = dlm.GetPnPDatabase();
                var linkedLineGroups = new HashSet<int>();

                // Relationships involving the object row.
                CollectLinkedLineGroups(
                    dlm,
                    database.SelectRowRelationships(objectRowId),
                    objectRowId,
                    expectedRowId,
                    linkedLineGroups);

                foreach (PnPRelationshipType relationType in database.RelationshipTypes)
                {
                    try
                    {
                        CollectLinkedLineGroups(
                            dlm,
                            relationType.SelectHasRowId(objectRowId),
                            objectRowId,
                            expectedRowId,
                            linkedLineGroups);
                    }
                    catch
                    {
                        // Skip relationship types that cannot be enumerated.
                    }
                }

                // Both conditions are needed: if the object links to groups 12 and 15, the result
                // is false even when 12 is expected.
                return linkedLineGroups.Count == 1 && linkedLineGroups.Contains(expectedRowId);
            }
            catch
            {
                return false;
            }
        }

        private static void CollectLinkedLineGroups(
            DataLinksManager dlm,
            IEnumerable<PnPRelationship>? relationships,
            int objectRowId,
            int expectedRowId,
            ISet<int> linkedLineGroups)
        {
            if (relationships is null)
                return;

            // Each relationship is read role by role. Relationships in which the object's row
            // fills no role are ignored, and the other positive row ids in the ones that remain
            // are candidates.
            foreach (PnPRelationship relationship in relationships)
            {
                PnPRelationshipType? relationType = relationship.RelationshipType;
                if (relationType == null)
                    continue;

                bool referencesObject = false;
                var linkedRows = new List<int>();

                foreach (PnPRoleType role in relationType.RoleTypes)
                {
                    try
                    {
                        int linkedRowId = relationship[role.Name];
                        if (linkedRowId == objectRowId)
                            referencesObject = true;
                        else if (linkedRowId > 0)
                            linkedRows.Add(linkedRowId);
                    }
                    catch
                    {
                        // Ignore roles that cannot be read.
                    }
                }

                if (!referencesObject)
                    continue;

                foreach (int linkedRowId in linkedRows)
                {
                    // The expected row is added without a class check, since its class was already
                    // checked. Other rows count only if their own class is a line group.
                    if (linkedRowId == expectedRowId || IsLineGroupRow(dlm, linkedRowId))
                        linkedLineGroups.Add(linkedRowId);
                }
            }
        }

        /// <summary>
        /// Uses the same normalization and the same class names as the expected-row check in
        /// IsRelatedLineGroupGateway.
        /// </summary>
        private static bool IsLineGroupRow(DataLinksManager dlm, int rowId)
        {
            try
            {
                string className = new string(
                    dlm.GetObjectClassname(rowId) is {} rowClass
                        ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(rowClass, char.IsLetterOrDigit), char.ToLowerInvariant))
                        : Array.Empty<char>());
                return className is "pipelinegroup" or "pipelinegroups" or
                    "p3dlinegroup" or "p3dlinegroups" or
                    "signallinegroup" or "signallinegroups";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares each value ordinally, so case matters here. A readback with the wrong count
        /// throws, and so does the first mismatching field, with its name and both values in the
        /// message.
        /// </summary>
        private static void VerifyExpectedRowValues(
            DataLinksManager dlm,
            int expectedRowId,
            StringCollection names,
            StringCollection values)
        {
            StringCollection readBack = dlm.GetProperties(expectedRowId, names, true);
            if (readBack == null || readBack.Count != names.Count)
            {
                throw new GatewayWriteVerificationException(
                    $"Related tag row #{expectedRowId} is unavailable for write verification.");
            }

            for (int i = 0; i < names.Count; i++)
            {
                string field = names[i] ?? "";
                string expected = values[i] ?? "";
                string actual = readBack[i] ?? "";
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                {
                    throw new GatewayWriteVerificationException(
                        $"Plant did not persist '{field}' through the selected drawing object to " +
                        $"row #{expectedRowId}; expected '{expected}', read back '{actual}'.");
                }
            }
        }

        /// <summary>
        /// Its own type lets ApplyChanges tell readback failures apart from other exceptions and
        /// set GatewayFailure accordingly.
        /// </summary>
        private sealed class GatewayWriteVerificationException : InvalidOperationException
        {
            public GatewayWriteVerificationException(string message) : base(message) { }
        }
    }
}
