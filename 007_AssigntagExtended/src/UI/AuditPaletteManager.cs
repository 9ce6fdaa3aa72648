/*
 * Keeps one AutoCAD palette set holding the two audit views as tabs, created on first use and
 * reused afterwards. Each Show method makes sure the set exists, shows it, switches to its tab and
 * returns that tab's view. ResetForProjectChange discards all three, so the next Show builds fresh
 * views.
 */
using System;
using System.Drawing;
using AssigntagExtended.UI;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace AssigntagExtended.UI
{
    internal static class AuditPaletteManager
    {
        private static readonly Guid TagAuditPaletteGuid = new Guid("B45D4C76-47D7-4762-8D84-7E7C95F17E91");
        private static PaletteSet _auditPaletteSet;
        private static TagAuditWindow _tagAudit;
        private static ProjectTagAuditWindow _projectAudit;

        public static TagAuditWindow ShowTagAudit()
        {
            EnsureAuditPalette();
            _auditPaletteSet.Visible = true;
            // Tab 0 is the first visual added in EnsureAuditPalette, the active-drawing view.
            _auditPaletteSet.Activate(0);
            return _tagAudit;
        }

        public static ProjectTagAuditWindow ShowProjectAudit()
        {
            EnsureAuditPalette();
            _auditPaletteSet.Visible = true;
            // Tab 1 is the Project view, the second visual added.
            _auditPaletteSet.Activate(1);
            return _projectAudit;
        }

        private static void EnsureAuditPalette()
        {
            // If any of the three is missing, all of them are created anew, so the tabs and the
            // returned views always belong to one set.
            if(_auditPaletteSet != null && _tagAudit != null && _projectAudit != null)
                return;

            _tagAudit = new TagAuditWindow();
            _projectAudit = new ProjectTagAuditWindow();
            _auditPaletteSet = new PaletteSet("Tag Audit", TagAuditPaletteGuid)
            {
                MinimumSize = new Size(700, 420),
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowAutoHideButton |
                        PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowCloseButton
            };

            // The default size is applied only when the set reports an empty size.
            if(_auditPaletteSet.Size.IsEmpty)
                _auditPaletteSet.Size = new Size(1200, 680);

            _auditPaletteSet.AddVisual("Active Drawing", _tagAudit);
            _auditPaletteSet.AddVisual("Project", _projectAudit);
        }

        public static void ResetForProjectChange()
        {
            // The statics are cleared before the old set is hidden and disposed, so none of them
            // still refers to the disposed set.
            var paletteSet = _auditPaletteSet;

            _auditPaletteSet = null;
            _tagAudit = null;
            _projectAudit = null;

            if(paletteSet != null)
            {
                paletteSet.Visible = false;
                paletteSet.Dispose();
            }
        }
    }
}
