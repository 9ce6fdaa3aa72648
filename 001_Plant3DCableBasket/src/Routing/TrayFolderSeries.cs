/*
 * Groups tray product snapshots under one folder name and a display name.
 */
namespace Plant3DCableBasket.Routing;

internal sealed record TrayFolderSeries(
    string FolderName,
    string DisplayName,
    IReadOnlyList<TrayProductSnapshot> Products);
