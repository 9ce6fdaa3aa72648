/*
 * Swaps a static callback field in the host's placeholder utility, reached by reflection, for a
 * handler that shows AssignTagDialog when an object is inserted and returns the chosen tag. Apply
 * saves the field's value on first install and writes its own delegate. Restore writes the saved
 * value back only if the field still holds that delegate. The handler forwards line segments,
 * objects the dialog rejects and failures to the saved callback. Each watched document re-checks
 * config and license when a command starts, installing or removing the hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dTagUtil;
using System.Windows.Forms;
using AssigntagExtended.Config;
using AssigntagExtended.Core;
using AssigntagExtended.UI;
using System.Collections.Specialized;
using Autodesk.AutoCAD.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AssigntagExtended
{
    internal static class CreationTagPromptTakeover
    {
        /// <summary>
        /// Documents with OnCommandWillStart attached; the set keeps a document from being
        /// subscribed twice.
        /// </summary>
        private static readonly HashSet<Document> WatchedDocuments = new HashSet<Document>();
        /// <summary>
        /// Built once from the field's delegate type; reusing the same instance lets Restore and
        /// InvokeCallback compare it by reference.
        /// </summary>
        private static Delegate? _callback = null;
        private static object? _previousCallback = null;
        /// <summary>
        /// Set on first install so a repeated Apply cannot overwrite the saved callback with this
        /// class's own delegate.
        /// </summary>
        private static bool _installed = false;

        public static void ReapplyIfActive(Document doc)
        {
            if (doc == null)
                return;

            WatchDocument(doc);

            var usePnIdFallback = ConfigStore.LoadMergedForDocument(doc).TakeoverAssignTag;
            if (usePnIdFallback && TakeoverLicense.IsValid())
                Apply();
            else
                Restore();
        }

        public static void Apply()
        {
            if (!TakeoverLicense.IsValid())
            {
                Restore();
                return;
            }

            var field = GetCallbackField();
            if (field == null)
                return;

            if (_callback == null)
                _callback = CreateCallbackDelegate(field.FieldType);
            if (_callback == null)
                return;

            if (!_installed)
            {
                // Read only on the first install; reading it later would capture _callback itself,
                // and Restore would write that back.
                _previousCallback = field.GetValue(null);
                _installed = true;
            }

            field.SetValue(null, _callback);
        }

        public static void Restore()
        {
            if (!_installed)
                return;

            var field = GetCallbackField();
            // If another value replaced the field since, it is left in place, but the saved
            // callback and flag are reset either way.
            if (field != null && field.GetValue(null) == _callback)
                field.SetValue(null, _previousCallback);
            _previousCallback = null;
            _installed = false;
        }

        public static void UnwatchAllDocuments()
        {
            foreach (var doc in WatchedDocuments.ToArray())
            {
                try { doc.CommandWillStart -= OnCommandWillStart; } catch { }
            }
            WatchedDocuments.Clear();
        }

        /// <summary>
        /// Must match the host's tag-at-insert callback delegate: it is bound through
        /// CreateCallbackDelegate and called with (bool, ObjectId, string), returning the tag.
        /// </summary>
        private static string OnAssignTagAtInsert(bool bProactive, ObjectId objId, string className)
        {
            // The callback receives no document, so the active one is used; with none, the
            // previous callback decides the tag.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return InvokePrevious(bProactive, objId, className);

            var mergedConfig = ConfigStore.LoadMergedForDocument(doc);
            if (!mergedConfig.TakeoverAssignTag || !TakeoverLicense.IsValid())
            {
                // Takeover is off: unhook and hand this call to the original callback.
                var original = _previousCallback;
                Restore();
                return InvokeCallback(original, bProactive, objId, className);
            }

            // Line segments go to the previous callback instead of the dialog.
            if (Commands.IsPnIdLineSegment(objId))
                return InvokePrevious(bProactive, objId, className);

            try
            {
                using var dialog = new AssignTagDialog(objId, mergedConfig, doc);
                if (!dialog.IsValidPlant3DObject)
                    return InvokePrevious(bProactive, objId, className);

                DialogResult result = AcadApp.ShowModalDialog(dialog);
                if (result != DialogResult.OK)
                {
                    // On cancel, return the tag the object already has.
                    return ReadCurrentTag(objId) ?? string.Empty;
                }

                // The dialog's applied tag wins, then the stored tag, then an empty string.
                return dialog.AppliedTag ?? ReadCurrentTag(objId) ?? string.Empty;
            }
            catch (System.Exception ex)
            {
                try
                {
                    doc.Editor.WriteMessage("\nATX tag-at-insert takeover failed: " + ex.Message + "\n");
                }
                catch
                {
                    // Reporting the failure must not fail the insert itself.
                }
                return InvokePrevious(bProactive, objId, className);
            }
        }

        private static string InvokePrevious(bool bProactive, ObjectId objId, string className)
        {
            return InvokeCallback(_previousCallback, bProactive, objId, className);
        }

        private static string InvokeCallback(object? callback, bool bProactive, ObjectId objId, string className)
        {
            // Returns empty when nothing was saved, when the value is not a delegate, or when it
            // is this class's own delegate, which would call the handler recursively.
            if (callback is not Delegate delegateCallback || ReferenceEquals(delegateCallback, _callback))
                return string.Empty;
            try
            {
                // Arguments are passed in the delegate's order; a null result or any exception
                // yields an empty string.
                return delegateCallback.DynamicInvoke(new object[] { bProactive, objId, className })?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string? ReadCurrentTag(ObjectId objId)
        {
            try
            {
                var manager = PlantProjectPartResolver.ResolveForObject(objId)?.DataLinksManager;
                if (manager is null)
                    return null;

                int rowId = manager.FindAcPpRowId(objId);
                // A negative row id means the object has no row in the project data.
                if (rowId < 0)
                    return null;

                var properties = new StringCollection { "Tag" };
                // Only the Tag property is requested, so the first value is the tag.
                var values = manager.GetProperties(rowId, properties, true);
                if (values == null || values.Count == 0)
                    return null;
                return values[0];
            }
            catch
            {
                // No tag available when the project data cannot be inspected.
            }

            return null;
        }

        private static void WatchDocument(Document doc)
        {
            if (!WatchedDocuments.Add(doc))
                return;

            try
            {
                doc.CommandWillStart += OnCommandWillStart;
            }
            catch
            {
                // A failed subscription is removed so a later call can try again.
                WatchedDocuments.Remove(doc);
            }
        }

        private static void OnCommandWillStart(object? sender, CommandEventArgs e)
        {
            // Runs at every command start, so a config change takes effect on the next command.
            if (sender is not Document doc)
                return;

            // During a native run the hook is left as it is.
            if (CommandTakeover.IsNativeBypassActive(doc))
                return;

            try
            {
                var usePnIdFallback = ConfigStore.LoadMergedForDocument(doc).TakeoverAssignTag;
                if (usePnIdFallback && TakeoverLicense.IsValid())
                    Apply();
                else
                    Restore();
            }
            catch
            {
                // Never let the callback check affect the command being started.
            }
        }

        private static FieldInfo? GetCallbackField()
        {
            try
            {
                // Passing false makes a missing type return null instead of throwing, and Apply
                // then does nothing.
                var placeholderType = typeof(PnP3dTagFormat).Assembly.GetType(
                    "Autodesk.ProcessPower.PnP3dPlaceholderUtil.PnP3dPlaceholderUtil", false);
                return placeholderType?.GetField("m_callBack", BindingFlags.Public | BindingFlags.Static);
            }
            catch
            {
                return null;
            }
        }

        private static Delegate? CreateCallbackDelegate(Type delegateType)
        {
            try
            {
                var method = typeof(CreationTagPromptTakeover).GetMethod(
                    nameof(OnAssignTagAtInsert),
                    BindingFlags.Static | BindingFlags.NonPublic);
                // CreateDelegate throws when the handler's signature does not fit the field's
                // delegate type; the null result makes Apply skip installing.
                return method is null ? null : Delegate.CreateDelegate(delegateType, method);
            }
            catch
            {
                return null;
            }
        }
    }
}
