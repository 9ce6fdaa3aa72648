namespace Plant3DRevisionManager.Config;

/// <summary>What the settings window was closed with: nothing, Save for Me, or Export Shared.</summary>
public enum RevisionSettingsSaveAction { None, SaveUser, ExportShared }
