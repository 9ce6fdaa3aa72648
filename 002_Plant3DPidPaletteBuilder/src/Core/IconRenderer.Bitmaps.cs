using Autodesk.AutoCAD.Geometry;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Plant3DPidPaletteBuilder.Core;

public sealed partial class IconRenderer
{
    /// <summary>
    /// Draws the paths as strokes of one colour on a transparent square bitmap, scaled uniformly
    /// to fit inside the margin and centred.
    /// </summary>
    private BitmapSource RenderPaths(IReadOnlyList<List<Point3d>> paths, int size, Color color)
    {
        var drawn = paths.Where(p => p.Count >= 2).ToList();
        double minX = drawn.SelectMany(p => p).Min(p => p.X), maxX = drawn.SelectMany(p => p).Max(p => p.X);
        double minY = drawn.SelectMany(p => p).Min(p => p.Y), maxY = drawn.SelectMany(p => p).Max(p => p.Y);
        // A single point or a straight line still gets a finite scale from the larger side.
        double extent = Math.Max(maxX - minX, maxY - minY);
        if (extent <= Tolerance.Global.EqualPoint) extent = 1;
        double margin = Math.Max(0, Math.Min(0.45, MarginFraction));
        double scale = size * (1 - 2 * margin) / extent;
        double offsetX = size / 2.0 - (minX + maxX) / 2 * scale;
        double offsetY = size / 2.0 + (minY + maxY) / 2 * scale;

        // The pen width is LineWeight at 64 px and scales with the bitmap, never below one pixel.
        var pen = new Pen(new SolidColorBrush(color), Math.Max(1, LineWeight * size / 64.0))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            foreach (var path in drawn)
            {
                var geometry = new StreamGeometry();
                using (var figure = geometry.Open())
                {
                    figure.BeginFigure(Map(path[0], scale, offsetX, offsetY), false, false);
                    figure.PolyLineTo(path.Skip(1).Select(p => Map(p, scale, offsetX, offsetY)).ToList(), true, true);
                }
                geometry.Freeze();
                context.DrawGeometry(null, pen, geometry);
            }
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Loads an image file fully into memory (the file is not kept open) and fits it, centred and
    /// with its aspect ratio kept, into a transparent square bitmap of the given size.
    /// </summary>
    public static BitmapSource LoadPortableImage(string path, int size)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit();
        image.Freeze();
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
            throw new InvalidDataException("The icon image is empty: " + path);
        double scale = Math.Min((double)size / image.PixelWidth, (double)size / image.PixelHeight);
        double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new Rect((size - width) / 2, (size - height) / 2, width, height));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
