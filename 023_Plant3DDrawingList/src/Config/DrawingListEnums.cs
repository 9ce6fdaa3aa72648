namespace Plant3DDrawingList.Config;

/// <summary>Where a drawing-list column takes its value from.</summary>
public enum DrawingListSource { TitleBlockAttribute, LatestRevisionField, FileName, RelativePath, DrawingProperty }

/// <summary>The project part whose drawings a profile lists.</summary>
public enum DrawingListKind { PnId, Ortho, Isometric }
