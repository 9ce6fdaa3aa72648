namespace Plant3DUtilities.UI;

/// <summary>The tabs of the update-blocks palette, in the order the palette adds them.</summary>
public enum UpdateBlocksPage
{
    UpdateAttributes = 0,
    ReplaceDefinition = 1,
    ExcelBatchEdit = 2
}

/// <summary>What the settings window asks for once it has closed, for the revision settings.</summary>
public enum RevisionSettingsAction
{
    None,
    Configure
}
