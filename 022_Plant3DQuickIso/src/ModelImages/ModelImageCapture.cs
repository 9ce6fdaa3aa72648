/*
 * Produces an image of the active drawing's model space. It renders off-screen at twice the output
 * size, once over a black background and once over a white one, and passes both buffers to
 * ModelImagePixels.RecoverAlpha. Capture switches off Plant 3D markers, placeholders and the weld
 * and property-mismatch displays for that render. Afterwards it puts back only the settings it
 * changed. RenderMattes builds a graphics kernel, device and view copied from the current
 * viewport, and Snapshot turns each render into a packed byte buffer at the output size.
 * ApplyCaptureStyle gives the live view the same visual style as the off-screen view.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Plant3DQuickIso.ModelImages;

internal static partial class ModelImageCapture
{
    /// <summary>
    /// Upper bound in pixels for the larger side of the output image; the device itself renders at
    /// twice the output size.
    /// </summary>
    private const int MaxOutputDimension = 2048;

    internal static void ApplyCaptureStyle(Document document, bool clippingActive)
    {
        using var view = document.Editor.GetCurrentView();
        // The live view gets the same FindCaptureStyle result that RenderMattes puts on the
        // off-screen view.
        view.VisualStyleId = FindCaptureStyle(document.Database, clippingActive);
        // GetCurrentView returns a view record, so the style change only reaches the screen once
        // it is written back here.
        document.Editor.SetCurrentView(view);
    }

    internal static BitmapSource Capture(Document document, bool clippingActive)
    {
        using var uiSettings = new Autodesk.ProcessPower.P3dUI.UISettings();
        // The original values are read before anything changes so the finally block can restore
        // them; GetSystemVariable returns a boxed object, hence Convert.ToInt16.
        bool showMarkers = uiSettings.DisplayMarkers;
        bool showPlaceholder = uiSettings.DisplayPlaceholder;
        short weldDisplay = Convert.ToInt16(Application.GetSystemVariable("PLANTWELDDISPLAY"));
        short mismatchDisplay = Convert.ToInt16(Application.GetSystemVariable("PLANTPROPMISMATCHDISPLAY"));
        try
        {
            // A setting is changed only when it is on or nonzero, so the restore step touches
            // exactly the settings changed here.
            if (showMarkers)
                uiSettings.DisplayMarkers = false;
            if (showPlaceholder)
                uiSettings.DisplayPlaceholder = false;
            if (weldDisplay != 0)
                Application.SetSystemVariable("PLANTWELDDISPLAY", (short)0);
            if (mismatchDisplay != 0)
                Application.SetSystemVariable("PLANTPROPMISMATCHDISPLAY", (short)0);
            return CaptureScene(document, clippingActive);
        }
        finally
        {
            // The nested finally still restores the system variables if writing back a UI setting
            // throws.
            try
            {
                if (showMarkers)
                    uiSettings.DisplayMarkers = true;
                if (showPlaceholder)
                    uiSettings.DisplayPlaceholder = true;
            }
            finally
            {
                // The saved value itself is written back, not a fixed "on" value.
                if (weldDisplay != 0)
                    Application.SetSystemVariable("PLANTWELDDISPLAY", weldDisplay);
                if (mismatchDisplay != 0)
                    Application.SetSystemVariable("PLANTPROPMISMATCHDISPLAY", mismatchDisplay);
            }
        }
    }

    private static BitmapSource CaptureScene(Document document, bool clippingActive)
    {
        var (width, height, black, white) = RenderMattes(document, clippingActive);
        return ModelImagePixels.RecoverAlpha(width, height, black, white);
    }

    /// <summary>
    /// Renders the model space off-screen over a black and over a white matte; each is Bgra32 at
    /// the output size, width × 4 bytes a row.
    /// </summary>
    internal static (int Width, int Height, byte[] Black, byte[] White) RenderMattes(Document document, bool clippingActive)
    {
        // Viewports under 2 pixels in either direction are rejected before any graphics resources
        // are acquired.
        var screenSize = (Autodesk.AutoCAD.Geometry.Point2d)Application.GetSystemVariable("SCREENSIZE");
        if (screenSize.X < 2 || screenSize.Y < 2)
            throw new InvalidOperationException("The active viewport is too small to capture.");

        // The larger side is fitted to MaxOutputDimension and never enlarged. A 3000 × 1500
        // viewport gives scale 2048 / 3000 ≈ 0.683, output 2048 × 1024 and a 4096 × 2048 render. A
        // 1200 × 800 viewport keeps scale 1.
        double scale = Math.Min(1d, MaxOutputDimension / Math.Max(screenSize.X, screenSize.Y));
        int width = Math.Max(2, (int)Math.Round(screenSize.X * scale));
        int height = Math.Max(2, (int)Math.Round(screenSize.Y * scale));
        // The render rectangle is twice the output size in each direction; Snapshot halves it
        // again.
        var rectangle = new Rectangle(0, 0, width * 2, height * 2);
        int viewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
        var graphicsManager = document.GraphicsManager;
        // The kernel is acquired before the try and released in its finally, after the inner using
        // declarations have disposed the device, model and view.
        var kernelDescriptor = new KernelDescriptor();
        kernelDescriptor.addRequirement(KernelDescriptor.Drawing3D);
        var kernel = Manager.AcquireGraphicsKernel(kernelDescriptor)
            ?? throw new InvalidOperationException("The AutoCAD 3D graphics kernel is unavailable.");
        try
        {
            // Model space is opened read-only in an open-close transaction that stays open until
            // both snapshots are taken.
            using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
            ObjectId modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(document.Database);
            var block = (BlockTableRecord)transaction.GetObject(modelSpace, OpenMode.ForRead);

            using var device = graphicsManager.CreateAutoCADOffScreenDevice(kernel);
            using var model = graphicsManager.CreateAutoCADModel(kernel);
            using var graphics = new Autodesk.AutoCAD.GraphicsSystem.View();

            // Copies the camera of the current viewport (CVPORT) into the off-screen view.
            graphicsManager.SetViewFromViewport(graphics, viewport);
            // With no background object, the device BackgroundColor set in Snapshot shows behind
            // the model.
            graphics.BackgroundId = ObjectId.Null;
            graphics.VisualStyleId = FindCaptureStyle(document.Database, clippingActive);
            // Extents from 0 to 1 make the view cover the whole device.
            graphics.ViewportExtents = new Extents2d(0d, 0d, 1d, 1d);
            graphics.ViewportBorderVisibility = false;

            // The device is sized before the view is attached to it.
            device.OnSize(rectangle.Size);
            if (!device.Add(graphics))
                throw new InvalidOperationException("The AutoCAD graphics view could not be attached to the capture device.");
            try
            {
                if (!graphics.Add(block, model))
                    throw new InvalidOperationException("The model could not be added to the capture view.");

                // Both snapshots come from the same view and model and differ only in the device
                // background colour.
                byte[] black = Snapshot(graphics, device, rectangle, Color.Black);
                byte[] white = Snapshot(graphics, device, rectangle, Color.White);
                return (width, height, black, white);
            }
            finally
            {
                // Detaches the model from the view and the view from the device before the using
                // declarations dispose them.
                graphics.EraseAll();
                device.Erase(graphics);
            }
        }
        finally
        {
            Manager.ReleaseGraphicsKernel(kernel);
        }
    }

    private static byte[] Snapshot(
        Autodesk.AutoCAD.GraphicsSystem.View graphics,
        Device device,
        Rectangle region,
        Color background)
    {
        // Invalidate followed by Update forces a fresh render with the new background before the
        // snapshot is read.
        device.BackgroundColor = background;
        device.Invalidate();
        device.Update();
        using Bitmap raw = graphics.GetSnapshot(region)
            ?? throw new InvalidOperationException("The AutoCAD graphics system returned no image.");
        // This check keeps the row copies below in bounds, since they read region.Width × 4 bytes
        // from each of region.Height rows.
        if (raw.Width != region.Width || raw.Height != region.Height)
            throw new InvalidOperationException("The AutoCAD graphics system returned an unexpected image size.");

        var rows = new Rectangle(0, 0, raw.Width, raw.Height);
        using Bitmap bitmap = raw.Clone(rows, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(
            rows,
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // Example: a 4096 × 2048 region gives sourceRow 16384 bytes and outputRow 8192 bytes
            // (2048 pixels), for an output of 8192 × 1024 bytes.
            int sourceRow = region.Width * 4;
            int outputRow = sourceRow / 2;
            byte[] output = new byte[outputRow * (region.Height / 2)];
            byte[] row0 = new byte[sourceRow];
            byte[] row1 = new byte[sourceRow];
            // region.Height is even because RenderMattes doubles the height, so each output row is
            // built from two consecutive source rows.
            for (int y = 0; y < region.Height / 2; y++)
            {
                // Rows are addressed through Stride, which can be larger than the packed row
                // length.
                Marshal.Copy(IntPtr.Add(data.Scan0, y * 2 * data.Stride), row0, 0, sourceRow);
                Marshal.Copy(IntPtr.Add(data.Scan0, (y * 2 + 1) * data.Stride), row1, 0, sourceRow);
                ModelImagePixels.ReduceMatteRow(row0, row1, output, y * outputRow);
            }
            return output;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
