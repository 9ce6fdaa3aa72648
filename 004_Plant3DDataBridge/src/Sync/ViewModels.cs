using System.Linq;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Runtime.CompilerServices;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace Plant3DDataBridge.Sync
{
    // ── Sync primitives ───────────────────────────────────────────────────────

    public sealed record PlannedChange(
        string Tag, string ClassName, string Property,
        string CurrentValue, string NewValue, string ConfigName, string Action,
        string DrawingName  = "",
        string PartKey      = "",
        int    RowId        = 0,
        string? EntityHandle = null,
        string KeyColumn    = "",
        string? KeyValue    = null,
        ConfigType Type     = ConfigType.Plant3DProperties)
    {
        // Runtime-only live document for apply; null in tests and synthetic callers.
        public Document? SourceDocument { get; init; }

        // Managed Project Folder path recorded while the source drawing is open.
        // Captured on the UI thread: Application touches on the background apply
        // thread abort AutoCAD, never throw. Empty for non-folder drawings.
        public string SourceProjectPath { get; init; } = "";

        // Proof that this row's ReferenceValues are one coherent same-row read
        // from the drawing's own active project metasource (fail-closed
        // contract). Null for synthetic/test callers.
        public ODataReadProof? ODataReadProof { get; init; }
    }

    // Identifies an idempotency sentinel block by its mapping tuple.
    // ConfigName may be "" for blocks in configs with a blank name.
    public sealed record AcquiredBlock(string ClassName, string PropertyName, string ConfigName)
    {
        /// <summary>
        /// All three parts compare ignoring case, so blocks differing only in casing are the same
        /// claim.
        /// </summary>
        public bool Equals(AcquiredBlock? other) =>
            other is not null
            && string.Equals(ClassName,    other.ClassName,    StringComparison.OrdinalIgnoreCase)
            && string.Equals(PropertyName, other.PropertyName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ConfigName,  other.ConfigName,  StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashing lowercased parts keeps the hash consistent with the case-insensitive Equals; a
        /// null part hashes like any other null, so a record with null fields still hashes without
        /// throwing. For example, ("Pipe", "Size", "") and ("PIPE", "size", "") hash alike and
        /// compare equal.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(
                ClassName?.ToLowerInvariant(),
                PropertyName?.ToLowerInvariant(),
                ConfigName?.ToLowerInvariant());
    }
}
