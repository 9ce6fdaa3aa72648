/*
 * Shows a clip box in the drawing as transient graphics that are never added to the database. It
 * draws either a plain wireframe or shaded faces with edges and optional face handles. Each entity
 * built is kept in a list and registered with the current transient manager. Clear erases and
 * disposes them all, and every Show call starts with Clear, so only one rendering is on screen at
 * a time. Dispose simply clears.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Plant3DClipper.Models;

namespace Plant3DClipper.Core;

/// <summary>
/// Draws non-persistent clip-box outlines. This mutates no document state.
/// </summary>
internal sealed class ClipBoxOverlay : IDisposable
{
    /// <summary>
    /// Entities currently registered as transients; this class owns them and disposes them in
    /// Clear.
    /// </summary>
    private readonly List<Entity> _items = new();
    /// <summary>
    /// Viewport numbers passed with every add and erase; it is cleared before each draw and never
    /// filled here, so erasing uses the same collection that adding used.
    /// </summary>
    private readonly IntegerCollection _viewports = new();

    /// <summary>
    /// Draws wireframe edges only, without faces or handles.
    /// </summary>
    public void ShowOutline(ClipBox box)
    {
        Clear();
        _viewports.Clear();
        // If building or registering a line fails, the catch removes the lines already shown
        // before rethrowing, so no half-drawn outline stays on screen.
        try
        {
            foreach (Tuple<Point3d, Point3d> e in ClipFaceJig.Edges(box))
            {
                var line = new Line(e.Item1, e.Item2) { ColorIndex = box.ColorIndex };
                Add(line);
            }
        }
        catch { Clear(); throw; }
    }

    public void Show(ClipBox box, bool handles = false)
    {
        Clear();
        _viewports.Clear();
        // Corners 0-3 lie on the MinZ plane, going counterclockwise from (MinX,MinY), and 4-7
        // repeat them on the MaxZ plane, the same order ClipFaceJig uses.
        var p = new[]
        {
            new Point3d(box.MinX,box.MinY,box.MinZ), new Point3d(box.MaxX,box.MinY,box.MinZ),
            new Point3d(box.MaxX,box.MaxY,box.MinZ), new Point3d(box.MinX,box.MaxY,box.MinZ),
            new Point3d(box.MinX,box.MinY,box.MaxZ), new Point3d(box.MaxX,box.MinY,box.MaxZ),
            new Point3d(box.MaxX,box.MaxY,box.MaxZ), new Point3d(box.MinX,box.MaxY,box.MaxZ)
        };
        try
        {
            // The six quads are the bottom, top, MinY, MaxX, MaxY and MinX sides, with all four
            // edge flags set visible.
            foreach (int[] q in new[] {
                new[]{0,1,2,3},new[]{4,5,6,7},new[]{0,1,5,4},new[]{1,2,6,5},new[]{2,3,7,6},new[]{3,0,4,7}
            })
            {
                // Box transparency is a percentage turned into an alpha byte where 255 is opaque:
                // 60 gives round(255*40/100) = 102.
                var face = new Face(p[q[0]], p[q[1]], p[q[2]], p[q[3]], true, true, true, true)
                { ColorIndex = box.ColorIndex,
                  Transparency = new Autodesk.AutoCAD.Colors.Transparency(
                      (byte)Math.Round(255.0 * (100 - box.Transparency) / 100.0)) };
                Add(face);
            }
            foreach (int[] e in new[] {
                new[]{0,1},new[]{1,2},new[]{2,3},new[]{3,0},new[]{4,5},new[]{5,6},
                new[]{6,7},new[]{7,4},new[]{0,4},new[]{1,5},new[]{2,6},new[]{3,7}
            })
            {
                var line = new Line(p[e[0]], p[e[1]]) { ColorIndex = box.ColorIndex };
                Add(line);
            }
            if (handles)
            {
                // Handle half-length is 1.2% of the largest box extent: a 100 x 50 x 20 box gives
                // 1.2, so each handle line is 2.4 long.
                double size = Math.Max(
                    Math.Max(box.MaxX - box.MinX, box.MaxY - box.MinY),
                    box.MaxZ - box.MinZ) * 0.012;
                // Each of the six face centers gets a small three-axis cross in color 2.
                foreach (Point3d center in ClipFaceJig.Centers(box))
                {
                    foreach (Vector3d axis in new[] {
                        Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
                    {
                        var handle = new Line(
                            center - axis * size,
                            center + axis * size) { ColorIndex = 2 };
                        Add(handle);
                    }
                }
            }
        }
        catch { Clear(); throw; }
    }

    private void Add(Entity entity)
    {
        _items.Add(entity);
        TransientManager.CurrentTransientManager.AddTransient(
            entity, TransientDrawingMode.DirectShortTerm, 128, _viewports);
    }

    public void Clear()
    {
        foreach (Entity e in _items)
        {
            // Erase failures are ignored so that every entity is still disposed and the list is
            // emptied.
            try
            {
                TransientManager.CurrentTransientManager.EraseTransient(e, _viewports);
            }
            catch { }
            e.Dispose();
        }
        _items.Clear();
    }

    public void Dispose() => Clear();
}
