/*
 * Turns part data into pictures and labels for the quick-access list. QuickAccessPartPreview.Read
 * finds a Base64 image among a row's values, decodes its first frame and passes it to
 * CreateThumbnail, which makes the outer white backdrop transparent with an edge flood fill and
 * scales the result to fit a square. The two value converters hand QuickAccessCatalog labels for
 * rows to WPF bindings, and QuickAccessSizeChoice is a labelled size option.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.UI;

internal static class QuickAccessPreviewImage
{
    /// <summary>
    /// Size is the bounding square in pixels; images already smaller are not enlarged, and a 64×48
    /// source with size 32 gets scale min(0.5, 0.667) = 0.5, giving 32×24.
    /// </summary>
    internal static BitmapSource CreateThumbnail(BitmapSource source, int size = 32)
    {
        var formatted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = formatted.PixelWidth;
        var height = formatted.PixelHeight;
        // Checked arithmetic makes a huge image throw OverflowException instead of wrapping the
        // buffer length.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        formatted.CopyPixels(pixels, stride, 0);

        // Background removal runs only when every alpha byte is 255; an image that already has any
        // transparency is left as it is.
        var removeWhiteBackground = true;
        for (var index = 3; index < pixels.Length; index += 4)
            if (pixels[index] != byte.MaxValue)
            {
                removeWhiteBackground = false;
                break;
            }

        if (removeWhiteBackground)
            RemoveConnectedOuterWhite(pixels, width, height);

        BitmapSource transparent = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        var scale = Math.Min(size / (double)width, size / (double)height);
        if (scale < 1)
            transparent = new TransformedBitmap(transparent, new ScaleTransform(scale, scale));
        // Freezing makes the bitmap read-only so WPF can share it across threads.
        transparent.Freeze();
        return transparent;
    }

    /// <summary>
    /// Breadth-first fill seeded from every border pixel: opaque pixels whose blue, green and red
    /// are all at least 248 and that connect to the border become fully transparent, while white
    /// enclosed by darker pixels stays.
    /// </summary>
    private static void RemoveConnectedOuterWhite(byte[] pixels, int width, int height)
    {
        var queue = new int[checked(width * height)];
        var read = 0;
        var write = 0;

        // A pixel is cleared before it is queued, so a second visit fails the opaque test; each
        // pixel enters the queue at most once and width × height slots suffice.
        void Enqueue(int pixel)
        {
            var offset = pixel * 4;
            if (pixels[offset + 3] != byte.MaxValue
                || pixels[offset] < 248
                || pixels[offset + 1] < 248
                || pixels[offset + 2] < 248)
                return;
            pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = pixels[offset + 3] = 0;
            queue[write++] = pixel;
        }

        for (var x = 0; x < width; x++)
        {
            Enqueue(x);
            Enqueue((height - 1) * width + x);
        }

        for (var y = 0; y < height; y++)
        {
            Enqueue(y * width);
            Enqueue(y * width + width - 1);
        }

        while (read < write)
        {
            var pixel = queue[read++];
            var x = pixel % width;
            var y = pixel / width;
            if (x > 0) Enqueue(pixel - 1);
            if (x + 1 < width) Enqueue(pixel + 1);
            if (y > 0) Enqueue(pixel - width);
            if (y + 1 < height) Enqueue(pixel + width);
        }
    }
}

internal sealed record QuickAccessSizeChoice(
    string Label,
    string? FixedSize = null,
    bool FollowRouting = false,
    QuickAccessNominalSize? NominalSize = null)
{
    /// <summary>
    /// ToString returns Label, which WPF item controls show when no template or display path is
    /// set.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

public sealed class QuickAccessSizeLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is SpecSearchRow row
            ? QuickAccessCatalog.PartSizeLabel(row)
            : "";
    }

    /// <summary>
    /// One-way only: Binding.DoNothing leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public sealed class QuickAccessConnectionLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is SpecSearchRow row
            ? QuickAccessCatalog.ConnectionLabel(row)
            : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

/// <summary>
/// Reads a part's preview picture from its spec row: the first value that holds an encoded image
/// (the catalog reader gives blobs as Base64), shrunk to a thumbnail.
/// </summary>
internal static class QuickAccessPartPreview
{
    public static ImageSource? Read(SpecSearchRow row)
    {
        foreach (var value in row.Values.Values)
        {
            // Padded Base64 has a length divisible by 4, so this cheaply skips ordinary values
            // before a decode is attempted.
            if (value.Length < 16 || value.Length % 4 != 0) continue;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(value); }
            catch (FormatException) { continue; }
            if (!IsImage(bytes)) continue;
            using var stream = new MemoryStream(bytes);
            // OnLoad reads the whole image before the stream is disposed; a corrupt body past the
            // header check throws out of Read, which QuickAccessThumbnailConverter catches.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return QuickAccessPreviewImage.CreateThumbnail(decoder.Frames[0]);
        }
        return null;
    }

    /// <summary>PNG, JPEG, BMP or GIF by their leading bytes.</summary>
    private static bool IsImage(byte[] bytes) =>
        bytes.Length > 8 && (
            (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) ||
            (bytes[0] == 0xFF && bytes[1] == 0xD8) ||
            (bytes[0] == 0x42 && bytes[1] == 0x4D) ||
            (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46));
}
