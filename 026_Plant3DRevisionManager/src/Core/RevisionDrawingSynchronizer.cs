/*
 * Declares the data for drawing synchronization: a selected title block with its attribute tags, a
 * stored-versus-current value drift per slot and field, and sync counts.
 */
using System.Collections.Generic;
namespace Plant3DRevisionManager.Core;

public sealed record SelectedTitleBlock(string EffectiveBlockName, IReadOnlyList<string> AttributeTags);
public sealed record RevisionDrift(string BlockKey, string LayoutName, int Slot, string FieldLabel, string StoredValue, string CurrentValue);
public sealed class RevisionSyncResult
{
    public int BlocksMatched { get; set; }
    public int AttributesUpdated { get; set; }
    public List<string> MissingMappings { get; } = new();
}
