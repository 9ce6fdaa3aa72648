using System.Text.Json.Serialization;

namespace Plant3DDataBridge.Config;

/// <summary>
/// One Data Bridge settings file (Plant3DDataBridge.json or its .user.json twin): the sync flags,
/// the named data sources and the configurations that map their columns onto drawing properties.
/// </summary>
public sealed class BridgeConfig
{
    public bool SyncOnOpen { get; set; }
    public bool SyncOnSave { get; set; }
    /// <summary>When set, sync writes without the review window.</summary>
    public bool SuppressSyncPreview { get; set; }
    public List<DataSourceDef> DataSources { get; set; } = new();
    public List<BridgeConfiguration> Configurations { get; set; } = new();
}

/// <summary>
/// One mapping profile: which source it reads, how its rows are matched to drawing objects and
/// which properties it writes.
/// </summary>
public sealed class BridgeConfiguration
{
    public string Name { get; set; } = "";
    /// <summary>Key of a TitleColorPalette entry; empty for none.</summary>
    public string TitleColor { get; set; } = "";
    public string DataSourceName { get; set; } = "";
    public ConfigType Type { get; set; } = ConfigType.Plant3DProperties;
    public ConfigurationMode Mode { get; set; } = ConfigurationMode.AutomaticSync;
    public bool Enabled { get; set; } = true;
    /// <summary>Lower runs first; a later configuration overwrites what an earlier one wrote.</summary>
    public int Priority { get; set; } = 100;
    public ConditionLogic ConditionLogic { get; set; } = ConditionLogic.And;
    /// <summary>When false, an empty external value leaves the drawing value as it is.</summary>
    public bool MapEmptyValues { get; set; } = true;
    public NoMatchAction NoMatchAction { get; set; } = NoMatchAction.DoNothing;
    public List<ConditionMapping> ConditionMappings { get; set; } = new();
    public List<PropertyMapping> PropertyMappings { get; set; } = new();
    public List<InteractiveFilter> InteractiveFilters { get; set; } = new();
    public List<string> DisplayColumns { get; set; } = new();

    public override string ToString() => Name;
}

/// <summary>
/// A condition on a drawing object. Equals joins the local value (or a fixed value) to the
/// external column; the other operators test the local value alone.
/// </summary>
public sealed class ConditionMapping
{
    public string LocalProperty { get; set; } = "";
    public bool UseFixedValue { get; set; }
    public string FixedValue { get; set; } = "";
    public ConditionOperator Condition { get; set; } = ConditionOperator.Equals;
    public string ExternalColumn { get; set; } = "";
    public string RegexPattern { get; set; } = "";
}

/// <summary>Writes an external column (or a static value) into a drawing property.</summary>
public sealed class PropertyMapping
{
    public string LocalProperty { get; set; } = "";
    public string ExternalColumn { get; set; } = "";
    /// <summary>When not empty, written instead of the external column's value.</summary>
    public string StaticValue { get; set; } = "";
}

/// <summary>A filter of the interactive lookup's external rows.</summary>
public sealed class InteractiveFilter
{
    public string ExternalColumn { get; set; } = "";
    public InteractiveFilterSource Source { get; set; } = InteractiveFilterSource.UserChoice;
    public string LocalProperty { get; set; } = "";
    public string FixedValue { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>How an OData service is signed in to.</summary>
public sealed class ODataAuthenticationSettings
{
    public ODataAuthenticationMode Mode { get; set; } = ODataAuthenticationMode.Anonymous;
    /// <summary>Entra only: directory (tenant) id or domain.</summary>
    public string TenantId { get; set; } = "";
    /// <summary>Entra only: the public client application id registered for the add-in.</summary>
    public string ClientId { get; set; } = "";
    /// <summary>Entra only: the scope asked for; blank uses the service root's ".default".</summary>
    public string Scope { get; set; } = "";

    public ODataAuthenticationSettings Clone() => (ODataAuthenticationSettings)MemberwiseClone();
}

/// <summary>
/// A named external source. ConnectionString is a file path (Excel, SQLite), a SQL Server
/// connection string, the OData service root URL or the SharePoint workbook URL.
/// </summary>
public sealed class DataSourceDef
{
    public string Name { get; set; } = "";
    public DataSourceType DataSourceType { get; set; } = DataSourceType.Excel;
    public string ConnectionString { get; set; } = "";
    public string TableOrView { get; set; } = "";
    public string SheetName { get; set; } = "";
    /// <summary>1-based row of the Excel header.</summary>
    public int HeaderRowNumber { get; set; } = 1;
    /// <summary>Which project part the source's classes belong to.</summary>
    public ClassScope Scope { get; set; } = ClassScope.Plant3D;
    /// <summary>Classes (and their subclasses) the source applies to; empty for every class.</summary>
    public List<string> SelectedClasses { get; set; } = new();
    /// <summary>GeometricArea only: the class whose objects are the areas.</summary>
    public string AreaClassName { get; set; } = "";
    public SqlServerAuthenticationMode SqlAuthentication { get; set; } = SqlServerAuthenticationMode.ConnectionString;
    public string EntitySet { get; set; } = "";
    public string ODataSelect { get; set; } = "";
    public string ODataFilter { get; set; } = "";
    public int ODataPageSize { get; set; } = 1000;
    public int ODataCacheMaxAgeMinutes { get; set; } = 60;
    public ODataAuthenticationSettings ODataAuthentication { get; set; } = new();

    public DataSourceDef Clone()
    {
        var copy = (DataSourceDef)MemberwiseClone();
        copy.SelectedClasses = new List<string>(SelectedClasses ?? new List<string>());
        copy.ODataAuthentication = (ODataAuthentication ?? new ODataAuthenticationSettings()).Clone();
        return copy;
    }

    public override string ToString() => Name;
}

/// <summary>Whether a settings file can be read and written, for the ribbon and the setup window.</summary>
public sealed class BridgeConfigFileState
{
    public string Path { get; set; } = "";
    public bool Exists { get; set; }
    public bool CanRead { get; set; }
    public bool IsReadOnly { get; set; }
    /// <summary>Why the file cannot be read, when it cannot.</summary>
    public string? Error { get; set; }
    [JsonIgnore]
    public bool IsAvailable => Exists && CanRead;
}
