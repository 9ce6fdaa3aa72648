// Stand-in for the host's pipe routing API (Autodesk.ProcessPower.PnP3dPipeRouting): the attach
// matrix that puts one port on another, connecting two ports (parts connect where their ports meet,
// see ConnectionManager), and breaking a pipe with an inline asset (the pipe becomes two pipes, one
// ending and one starting at the asset's run ports, the second linked to a copy of the first's
// Piping row in the same line groups).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.PnP3dPipeRouting
{
    public static class RoutingHelper
    {
        /// <summary>A unit vector normal to the port's direction.</summary>
        public static Vector3d CalculateNormal(Port port) =>
            port.Direction.IsZeroLength() ? Vector3d.ZAxis : port.Direction.GetPerpendicularVector().GetNormal();

        /// <summary>The transform that puts the source port on the target port, facing it (opposite directions).</summary>
        public static Matrix3d CalculateAttachMatrix(Port source, Vector3d sourceNormal, Port target, Vector3d targetNormal)
        {
            var rotation = Matrix3d.Identity;
            if (!source.Direction.IsZeroLength() && !target.Direction.IsZeroLength())
            {
                var from = source.Direction.GetNormal();
                var to = -target.Direction.GetNormal();
                var angle = from.GetAngleTo(to);
                if (angle > 1e-12)
                {
                    var axis = from.CrossProduct(to);
                    if (axis.IsZeroLength()) axis = sourceNormal.IsZeroLength() ? from.GetPerpendicularVector() : sourceNormal;
                    rotation = Matrix3d.Rotation(angle, axis.GetNormal(), source.Position);
                }
            }
            var moved = source.Position.TransformBy(rotation);
            return Matrix3d.Displacement(target.Position - moved) * rotation;
        }

        /// <summary>Connects two ports; parts connect where their ports meet (see ConnectionManager), so the ports must meet.</summary>
        public static void Connect(Pair first, Pair second, bool moveFirst, bool moveSecond, bool addConnector, int lineGroupId, object? options, Tolerance tolerance)
        {
            using var connections = new ConnectionManager();
            if (first.Port == null || second.Port == null || first.Port.Position.DistanceTo(second.Port.Position) > tolerance.EqualPoint)
                throw new InvalidOperationException("The ports do not meet.");
        }

        /// <summary>
        /// Breaks the pipe at the asset: the pipe keeps its start and ends at the asset's port nearer
        /// to it; a new pipe runs from the other port to the old end, takes over the old end's
        /// connection and is linked to a copy of the pipe's row. Both pipes meet the asset's ports.
        /// </summary>
        public static void BreakPipeWithAsset(ObjectId pipeId, ObjectId assetId, int primaryPortIndex, int secondaryPortIndex, bool connect)
        {
            var database = pipeId.Database;
            using var transaction = database.TransactionManager.StartTransaction();
            var pipe = (Pipe)transaction.GetObject(pipeId, OpenMode.ForWrite);
            var asset = (Part)transaction.GetObject(assetId, OpenMode.ForRead);
            var ports = asset.GetPorts(PortType.End);
            if (primaryPortIndex < 0 || secondaryPortIndex < 0 || primaryPortIndex >= ports.Count || secondaryPortIndex >= ports.Count)
                throw new InvalidOperationException("The asset has no such run ports.");
            var axis = pipe.EndPoint - pipe.StartPoint;
            if (axis.IsZeroLength()) throw new InvalidOperationException("The pipe has no length.");
            var unit = axis.GetNormal();
            double At(Port port) => (port.Position - pipe.StartPoint).DotProduct(unit);
            var near = At(ports[primaryPortIndex]) <= At(ports[secondaryPortIndex]) ? ports[primaryPortIndex] : ports[secondaryPortIndex];
            var far = ReferenceEquals(near, ports[primaryPortIndex]) ? ports[secondaryPortIndex] : ports[primaryPortIndex];
            if (At(near) <= Tolerance.Global.EqualPoint || At(far) >= axis.Length - Tolerance.Global.EqualPoint)
                throw new InvalidOperationException("The asset does not lie inside the pipe.");

            var oldEnd = pipe.EndPoint;
            var tail = (Pipe)pipe.Clone();
            tail.PartSizeProperties = pipe.PartSizeProperties;
            tail.StartPoint = far.Position;
            tail.EndPoint = oldEnd;
            pipe.EndPoint = near.Position;
            var space = (BlockTableRecord)transaction.GetObject(pipe.OwnerId, OpenMode.ForWrite);
            space.AppendEntity(tail);
            transaction.AddNewlyCreatedDBObject(tail, true);

            var piping = PlantApplication.CurrentProject?.ProjectParts["Piping"];
            if (piping != null)
            {
                var dlm = piping.DataLinksManager;
                int rowId = dlm.FindAcPpRowId(pipeId);
                if (rowId > 0)
                {
                    var table = dlm.GetPnPDatabase().Tables[dlm.GetObjectClassname(rowId)];
                    var source = table.Select("PnPID=" + rowId.ToString(CultureInfo.InvariantCulture)).First(r => string.Equals(r.Table.Name, table.Name, StringComparison.OrdinalIgnoreCase));
                    var copy = table.NewRow();
                    foreach (var column in table.AllColumns)
                        if (!string.Equals(column.Name, "PnPID", StringComparison.OrdinalIgnoreCase)) copy[column.Name] = source[column.Name];
                    table.Add(copy);
                    dlm.Link(tail.ObjectId, copy.RowId);
                    PipingObjectAdder.RelateToLineGroups(dlm, rowId, copy.RowId);
                }
            }
            transaction.Commit();
        }
    }
}
