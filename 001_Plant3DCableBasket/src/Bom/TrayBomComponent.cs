using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Bom;

// Structured BOM input for one placed tray component.
internal sealed record TrayBomComponent(
    string InstanceKey,
    TrayBomKind Kind,
    TrayProfile Profile,
    double LengthMm = 0.0,
    double AngleDegrees = 0.0,
    double RadiusMm = 0.0,
    string Description = "",
    string Material = "",
    string Article = "",
    string Spec = "",
    string PartGuid = "",
    TrayProfile OutletProfile = null,
    TrayProfile BranchProfile = null,
    double FittingLengthMm = 0.0,
    double BranchReachMm = 0.0,
    string ProductIdentity = "",
    string ProductVersion = "",
    string Manufacturer = "",
    string Ean = "",
    double? StockLengthMm = null);
