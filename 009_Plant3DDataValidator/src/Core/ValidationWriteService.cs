/*
 * Copies one side's value onto the other for selected value-mismatch issues, writing through the
 * owning drawing's data links and never straight into the project database. Each issue is resolved
 * to its drawing and object and written inside a document lock and a transaction. The issue is
 * then marked Written or WriteFailed, and a text summary of counts and problems is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDataValidator.Models;
using HostApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// 【ValidationWriteService.cs】
    /// Validation結果の選択行について、片側の値をもう片側へ
    /// DataLinksManager.SetPropertiesで書き込むでー。
    ///
    /// 書き込みは対象図面のオブジェクト経由だけで行い、
    /// プロジェクトDBへ直接は書き込まない。
    /// </summary>
    public static class ValidationWriteService
    {
        /// <summary>選択した値不一致行について、directionに応じて一方の値を他方へ書き込む。</summary>
        public static string Apply(IEnumerable<ValidationIssue> issues, AcceptDirection direction)
        {
            int written = 0;
            var problems = new List<string>();

            // Issues already marked Written or WriteFailed no longer match this filter, so running
            // Apply again skips them.
            foreach (var issue in issues.Where(i => i.IsSelected
                                                    && i.Kind == ValidationIssueKind.ValueMismatch))
            {
                // プロジェクトDBへの直接書き込みは行わない。
                // 必ず図面オブジェクト経由のDataLinksでやるでー。
                ValidationRow target = direction == AcceptDirection.ApplyToB ? issue.RowB : issue.RowA;
                string field = direction == AcceptDirection.ApplyToB ? issue.FieldB : issue.FieldA;
                string value = direction == AcceptDirection.ApplyToB ? issue.ValueA : issue.ValueB;
                // Targets that cannot be written are only reported; their issue keeps its kind and
                // message.
                if (target?.DataLinksManager == null || target.RowId <= 0)
                {
                    problems.Add(issue.Key + " / " + field + ": target is not writable.");
                    continue;
                }

                try
                {
                    var document = ValidationNavigationService.ResolveDocument(target);
                    if (document == null)
                        throw new InvalidOperationException(
                            "The owning drawing is unavailable. Direct project-database writes are disabled.");
                    // The owning drawing becomes the active document before its lock and
                    // transaction are taken.
                    HostApplication.DocumentManager.MdiActiveDocument = document;
                    var objectId = ValidationNavigationService.FindObjectId(target, document);
                    if (objectId.IsNull)
                        throw new InvalidOperationException(
                            "No drawing object represents this Plant row. Direct project-database writes are disabled.");

                    var fieldNames = new System.Collections.Specialized.StringCollection { field };
                    var values = new System.Collections.Specialized.StringCollection { value ?? "" };
                    // SetProperties runs under the document lock inside an open transaction, which
                    // is committed only if the call returns without throwing.
                    using (document.LockDocument())
                    using (var tr = document.Database.TransactionManager.StartTransaction())
                    {
                        target.DataLinksManager.SetProperties(objectId, fieldNames, values);
                        tr.Commit();
                    }
                    // The in-memory row value changes only after the commit, so it matches what
                    // was actually written.
                    target.Values[field] = value ?? "";
                    issue.Kind = ValidationIssueKind.Written;
                    issue.Message = "Wrote '" + value + "' to " + field + ".";
                    written++;
                }
                catch (System.Exception ex)
                {
                    issue.Kind = ValidationIssueKind.WriteFailed;
                    issue.Message = ex.Message;
                    problems.Add(issue.Key + " / " + field + ": " + ex.Message);
                }
            }

            // Counts use the current culture's digit grouping; the header gives the full problem
            // count but only the first 20 are listed, so 25 problems print 20 lines.
            string summary = string.Format("{0:n0} value(s) written.", written);
            if (problems.Count > 0)
                summary += string.Format("\n{0:n0} problem(s):\n", problems.Count)
                           + string.Join("\n", problems.Take(20));
            return summary;
        }
    }
}
