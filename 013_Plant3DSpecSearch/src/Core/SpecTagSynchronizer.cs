/*
 * Result records for spec insertion and tag transfer, each pairing a status with a message.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DSpecSearch.Core;

internal sealed record SpecTagTransferResult(SpecTagTransferStatus Status, string Message);

internal sealed record SpecInsertionResult(SpecInsertionStatus Status, ObjectId InsertedObjectId, string Message,
    SpecTagTransferResult? TagTransfer = null);
