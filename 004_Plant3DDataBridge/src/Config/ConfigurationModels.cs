/*
 * Declares the enumerations that configuration settings choose from, such as modes, scopes, filter
 * sources, condition operators, data source kinds and authentication modes; it holds no logic.
 */
namespace Plant3DDataBridge.Config;

public enum SharedProjectIdentityStatus
{
    NotCreated,
    Verified,
    MarkerMissing,
    NameCollision
}

public enum ConfigurationMode
{
    AutomaticSync,
    InteractiveLookup
}

public enum ClassScope
{
    PnID,
    Plant3D
}

public enum InteractiveFilterSource
{
    FixedValue,
    ComponentProperty,
    UserChoice
}

public enum ConditionLogic
{
    And,
    Or
}

public enum ConditionOperator
{
    Equals,
    IsEmpty,
    IsNotEmpty,
    Regex,
    RegexNotMatch
}

public enum ConfigType
{
    Plant3DProperties,
    AutoCADProperties
}

/// <summary>
/// Members take the implicit values 0 to 5 in declaration order, so inserting or reordering members
/// changes those values.
/// </summary>
public enum DataSourceType
{
    Sqlite,
    Excel,
    SqlServer,
    OData,
    GeometricArea,
    ExcelSharePoint
}

public enum NoMatchAction
{
    DoNothing,
    ClearValues
}

public enum ODataAuthenticationMode
{
    Anonymous,
    Windows,
    Entra
}

public enum SqlServerAuthenticationMode
{
    ConnectionString,
    Windows,
    SqlPassword
}
