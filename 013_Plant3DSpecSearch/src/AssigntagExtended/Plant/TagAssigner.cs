/*
 * Writes changed tag column values to a Plant row through a selected drawing object, then checks
 * that they landed. ApplyChanges first compares the new values against the originals. It then
 * confirms that the object's own row is the target row, or that the target is the single line
 * group related to it. That check runs in IsRelatedLineGroupGateway, which walks relationships
 * through CollectLinkedLineGroups and IsLineGroupRow. ApplyChanges then writes with SetProperties
 * and reads the target row back in VerifyExpectedRowValues. VerifyStoredTag and
 * CanUseAsLineGroupGateway offer the read-back and gateway checks on their own. Failures come back
 * as AssignResult values or out errors, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace AssigntagExtended.Plant
{
    public static class TagAssigner
    {
        /// <summary>
        /// Result of ApplyChanges. WrittenColumns holds the columns sent to Plant on success and is
        /// empty on every failure path.
        /// </summary>
        public sealed record AssignResult(
            bool Success,
            string ErrorMessage,
            IReadOnlyList<string> WrittenColumns,
            // The write could not go through the selected drawing object
            // (no usable row or failed read-back), so nothing was committed.
            bool GatewayFailure = false);

        /// <summary>
        /// Marks a read-back mismatch so that ApplyChanges can tell it apart from other exceptions
        /// and decide whether it counts as a gateway failure.
        /// </summary>
        private sealed class GatewayWriteVerificationException : InvalidOperationException
        {
            public GatewayWriteVerificationException(string message) : base(message) { }
        }

        /// <summary>
        /// Writes only the columns whose value differs from originalValues, routes them through
        /// objectId, and verifies them on row expectedRowId. Null old and new values both count as
        /// empty, so null to empty is no change. The comparison is ordinal, so 'a' to 'A' is a
        /// change. A column missing from originalValues is compared as empty.
        /// </summary>
        public static AssignResult ApplyChanges(
            DataLinksManager dlm,
            ObjectId objectId,
            int expectedRowId,
            IDictionary<string, string> newValues,
            IDictionary<string, string> originalValues)
        {
            // names and values are parallel: index i of each belongs to the same column, and both
            // SetProperties and the read-back rely on that pairing.
            var names = new StringCollection();
            var values = new StringCollection();
            var changedColumns = new List<string>();

            foreach (var kvp in newValues)
            {
                string column = kvp.Key;
                string newValue = kvp.Value ?? string.Empty;
                originalValues.TryGetValue(column, out string oldValue);
                oldValue ??= string.Empty;

                if (!string.Equals(oldValue, newValue, StringComparison.Ordinal))
                {
                    names.Add(column);
                    values.Add(newValue);
                    changedColumns.Add(column);
                }
            }

            // Nothing differs: the method returns success with an empty column list and never
            // calls into Plant.
            if (changedColumns.Count == 0)
                return new AssignResult(Success: true, ErrorMessage: null, changedColumns);

            try
            {
                // A null or erased id leaves no drawing object to route the write through, so the
                // method refuses rather than writing to the project database directly.
                if (objectId.IsNull || objectId.IsErased)
                {
                    return new AssignResult(
                        Success: false,
                        ErrorMessage: "This tag belongs to a non-graphical Plant row. Direct project-database writes are disabled.",
                        Array.Empty<string>(),
                        GatewayFailure: true);
                }

                // The object's row may differ from expectedRowId only when the target is the one
                // line group Plant relates to that row. A row id of zero or less means Plant found
                // no row for the object.
                int objectRowId = dlm.FindAcPpRowId(objectId);
                if (objectRowId <= 0 ||
                    (objectRowId != expectedRowId &&
                     !IsRelatedLineGroupGateway(dlm, objectRowId, expectedRowId)))
                {
                    return new AssignResult(
                        Success: false,
                        ErrorMessage: "The tag row is not represented by the selected drawing object. Direct project-database writes are disabled.",
                        Array.Empty<string>(),
                        GatewayFailure: true);
                }

                // The write goes through the drawing object, not a row id, so the values reach
                // expectedRowId through Plant's own linking.
                dlm.SetProperties(objectId, names, values);

                try
                {
                    // Reads expectedRowId back after the write. Because of the exception filter, a
                    // mismatch on the object's own row is reported here as a plain failure. A
                    // mismatch on a related line group row falls through to the outer handler and
                    // is reported with GatewayFailure set.
                    VerifyExpectedRowValues(dlm, expectedRowId, names, values);
                }
                catch (GatewayWriteVerificationException ex)
                    when (objectRowId == expectedRowId)
                {
                    return new AssignResult(
                        Success: false,
                        ErrorMessage: ex.Message,
                        Array.Empty<string>());
                }

                return new AssignResult(Success: true, ErrorMessage: null, changedColumns);
            }
            catch (GatewayWriteVerificationException ex)
            {
                return new AssignResult(
                    Success: false, ErrorMessage: ex.Message, Array.Empty<string>(), GatewayFailure: true);
            }
            catch (Exception ex)
            {
                return new AssignResult(Success: false, ErrorMessage: ex.Message, Array.Empty<string>());
            }
        }

        /// <summary>
        /// Reads the Tag column of rowId and accepts it only when it is non-blank, contains no '?'
        /// and matches expectedTag ignoring case. A null expectedTag skips the match. storedTag is
        /// filled once Plant returns the value, even if the check then fails. Every exception turns
        /// into false with error set.
        /// </summary>
        public static bool VerifyStoredTag(
            DataLinksManager dlm, int rowId, string expectedTag, out string storedTag, out string error)
        {
            storedTag = null;
            error = null;
            try
            {
                var names = new StringCollection { "Tag" };
                var values = dlm.GetProperties(rowId, names, true);
                if (values == null || values.Count != 1)
                    throw new InvalidOperationException("Plant did not return the stored Tag for verification.");

                storedTag = values[0] ?? string.Empty;
                // A '?' anywhere in the stored value is treated as a tag Plant has not resolved
                // yet.
                if (string.IsNullOrWhiteSpace(storedTag) || storedTag.Contains("?"))
                {
                    error = $"Plant's stored Tag is still unresolved: '{storedTag}'.";
                }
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
        /// Checks, without writing, whether objectId could carry a write to line group
        /// expectedRowId. Unlike ApplyChanges, it does not accept expectedRowId being the object's
        /// own row. error stays empty on success.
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
                    error = $"Plant's relationships do not identify line group #{expectedRowId} " +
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

        /// <summary>
        /// True only when expectedRowId has a line group class and exactly one line group row,
        /// expectedRowId itself, is related to objectRowId. Any exception yields false.
        /// </summary>
        private static bool IsRelatedLineGroupGateway(
            DataLinksManager dlm,
            int objectRowId,
            int expectedRowId)
        {
            try
            {
                // Class names are reduced to lowercase letters and digits before comparison, so
                // 'P3d Line Group' and 'P3dLineGroup' both become 'p3dlinegroup'.
                string className = new string(dlm.GetObjectClassname(expectedRowId)
                    .Where(char.IsLetterOrDigit)
                    .Select(char.ToLowerInvariant)
                    .ToArray());
                if (className != "pipelinegroup" && className != "pipelinegroups" &&
                    className != "p3dlinegroup" && className != "p3dlinegroups" &&
                    className != "signallinegroup" && className != "signallinegroups")
                {
                    return false;
                }

                // Relationships are gathered in two passes: those the database lists for the row,
                // then each relationship type's own rows holding objectRowId. The set absorbs rows
                // found by both passes.
                var database = dlm.GetPnPDatabase();
                var linkedLineGroups = new HashSet<int>();
                CollectLinkedLineGroups(
                    dlm,
                    database.SelectRowRelationships(objectRowId),
                    objectRowId,
                    expectedRowId,
                    linkedLineGroups);

                foreach (PnPRelationshipType relationshipType in database.RelationshipTypes)
                {
                    try
                    {
                        CollectLinkedLineGroups(
                            dlm,
                            relationshipType.SelectHasRowId(objectRowId),
                            objectRowId,
                            expectedRowId,
                            linkedLineGroups);
                    }
                    catch
                    {
                        // Unreadable relationship types are skipped; they are
                        // not positive proof.
                    }
                }

                // With two linked line groups, such as rows 40 and 41 when expectedRowId is 40,
                // Count is 2 and the check fails because the object does not point at a single
                // group.
                return linkedLineGroups.Count == 1 && linkedLineGroups.Contains(expectedRowId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds to linkedLineGroups each other row in a relationship that involves objectRowId,
        /// when that row is expectedRowId or has a line group class. expectedRowId skips the class
        /// lookup because IsRelatedLineGroupGateway has already checked its class.
        /// </summary>
        private static void CollectLinkedLineGroups(
            DataLinksManager dlm,
            IEnumerable<PnPRelationship> relationships,
            int objectRowId,
            int expectedRowId,
            ISet<int> linkedLineGroups)
        {
            if (relationships == null)
                return;

            foreach (PnPRelationship relationship in relationships)
            {
                PnPRelationshipType relationshipType = relationship.RelationshipType;
                if (relationshipType == null)
                    continue;

                bool referencesObject = false;
                // A role value equal to objectRowId marks the relationship as relevant. Other
                // positive ids are kept as candidates, and zero or negative ids are ignored as
                // empty roles.
                var otherRowIds = new List<int>();
                foreach (PnPRoleType roleType in relationshipType.RoleTypes)
                {
                    try
                    {
                        int roleRowId = relationship[roleType.Name];
                        if (roleRowId == objectRowId)
                        {
                            referencesObject = true;
                        }
                        else if (roleRowId > 0)
                        {
                            otherRowIds.Add(roleRowId);
                        }
                    }
                    catch
                    {
                        // A malformed relationship must not prevent checking
                        // its remaining roles or other candidates.
                    }
                }

                // A relationship that does not include the object's row contributes nothing, even
                // if it links line groups.
                if (!referencesObject)
                    continue;

                foreach (int otherRowId in otherRowIds)
                {
                    if (otherRowId == expectedRowId || IsLineGroupRow(dlm, otherRowId))
                    {
                        linkedLineGroups.Add(otherRowId);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same normalization and the same accepted class names as
        /// IsRelatedLineGroupGateway. A class that cannot be read counts as not a line group.
        /// </summary>
        private static bool IsLineGroupRow(DataLinksManager dlm, int rowId)
        {
            try
            {
                string className = new string(dlm.GetObjectClassname(rowId)
                    .Where(char.IsLetterOrDigit)
                    .Select(char.ToLowerInvariant)
                    .ToArray());
                return className == "pipelinegroup" || className == "pipelinegroups" ||
                    className == "p3dlinegroup" || className == "p3dlinegroups" ||
                    className == "signallinegroup" || className == "signallinegroups";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads names back from expectedRowId. It throws GatewayWriteVerificationException when
        /// the row returns nothing, returns the wrong count, or returns any value that differs
        /// ordinally. Null on either side counts as empty.
        /// </summary>
        private static void VerifyExpectedRowValues(
            DataLinksManager dlm,
            int expectedRowId,
            StringCollection names,
            StringCollection values)
        {
            var readBack = dlm.GetProperties(expectedRowId, names, true);
            if (readBack == null || readBack.Count != names.Count)
            {
                throw new GatewayWriteVerificationException(
                    $"Related tag row #{expectedRowId} is unavailable for write verification.");
            }

            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i] ?? string.Empty;
                string expected = values[i] ?? string.Empty;
                string actual = readBack[i] ?? string.Empty;
                if (!string.Equals(actual, expected, StringComparison.Ordinal))
                {
                    throw new GatewayWriteVerificationException(
                        $"Plant did not persist '{name}' through the selected drawing object to " +
                        $"row #{expectedRowId}; expected '{expected}', read back '{actual}'.");
                }
            }
        }
    }
}
