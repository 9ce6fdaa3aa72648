namespace Plant3DDrawingRegister.Config;

/// <summary>
/// Kinds of drawing-name segments, listed in the settings window in this order.
/// </summary>
public enum DrawingNameSegmentType
{
    Fixed,
    Separator,
    FreeText,
    Choice,
    ProjectLookup,
    Date,
    Counter
}

/// <summary>
/// Project values a ProjectLookup segment can insert into a drawing name.
/// </summary>
public enum ProjectLookupSource
{
    ProjectName,
    ProjectDescription,
    ProjectNumber
}

/// <summary>
/// Which existing drawings count when the next counter value is found: Project counts every
/// matching drawing of the project part, Prefix only those in the target folder.
/// </summary>
public enum DrawingNumberScope
{
    Project,
    Prefix
}
