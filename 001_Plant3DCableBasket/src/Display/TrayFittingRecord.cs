/*
 * Pairs a companion object id with the saved state of a tray fitting.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DCableBasket.Display;
internal sealed record TrayFittingRecord(ObjectId CompanionId, TrayFittingState State);
