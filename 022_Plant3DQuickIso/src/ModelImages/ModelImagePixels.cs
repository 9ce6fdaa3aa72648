/*
 * Pixel routines for Bgra32 renders of the model. Two renders, one on black and one on white, are
 * averaged down and then combined into a single transparent image. The tight box around its
 * visible pixels is found for cropping. A drag is turned into a pixel crop, and the cropped image,
 * optionally flattened onto white, is wrapped in a PNG encoder.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Plant3DQuickIso.ModelImages
{
    internal static class ModelImagePixels
    {
        /// <summary>
        /// Averages each 2×2 block from two adjacent Bgra32 rows into one output pixel, writing
        /// only the colour bytes; e.g. values 10, 11, 12 and 13 give (46 + 2) / 4 = 12. Every 8
        /// input bytes yield 4 output bytes starting at offset.
        /// </summary>
        internal static void ReduceMatteRow(byte[] top, byte[] bottom, byte[] output, int offset)
        {
            for (int x = 0; x < top.Length; x += 8)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    int first = x + channel, second = first + 4;
                    output[offset + channel] = (byte)((top[first] + top[second] + bottom[first] + bottom[second] + 2) / 4);
                }
                offset += 4;
            }
        }

        internal static BitmapSource RecoverAlpha(int width, int height, byte[] black, byte[] white)
        {
            int stride = checked(width * 4);
            byte[] pixels = RecoverAlphaPixels(width, height, black, white);
            var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            image.Freeze();
            return image;
        }

        /// <summary>The Bgra32 pixels of <see cref="RecoverAlpha"/>.</summary>
        internal static byte[] RecoverAlphaPixels(int width, int height, byte[] black, byte[] white)
        {
            // Both buffers must hold at least width × height × 4 bytes in the same layout.
            int stride = checked(width * 4);
            byte[] pixels = new byte[checked(stride * height)];
            bool separated = false;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // A pixel with alpha a shows a × colour / 255 plus the background times (255 − a)
                // / 255, so the white-minus-black gap per channel is 255 − a. The gap is averaged
                // over the three channels with rounding.
                int difference = (white[i] - black[i] + white[i + 1] - black[i + 1] + white[i + 2] - black[i + 2] + 1) / 3;
                int alpha = Math.Max(0, Math.Min(255, 255 - difference));
                separated |= alpha < 255;
                // Fully transparent pixels stay all zero.
                if (alpha == 0) continue;
                for (int channel = 0; channel < 3; channel++)
                    pixels[i + channel] = (byte)Math.Min(255, (black[i + channel] * 255 + alpha / 2) / alpha);
                pixels[i + 3] = (byte)alpha;
            }
            // If every pixel came out opaque, the two renders matched and no transparency could be
            // recovered.
            if (!separated)
                throw new InvalidOperationException("The graphics system could not separate the model from the background. Frame the model with some space around it and try again.");
            return pixels;
        }

        internal static Int32Rect FindAlphaBounds(BitmapSource image)
        {
            int width = image.PixelWidth, height = image.PixelHeight;
            int stride = checked(width * 4);
            byte[] pixels = new byte[checked(stride * height)];
            image.CopyPixels(pixels, stride, 0);
            // Starts inverted so the first visible pixel sets all four edges. Rows ascend, so
            // bottom can simply take the current row.
            int left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                int index = y * stride + 3;
                for (int x = 0; x < width; x++, index += 4)
                {
                    if (pixels[index] == 0) continue;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = y;
                }
            }
            // An image without any nonzero alpha returns Empty.
            return bottom >= 0 ? new Int32Rect(left, top, right - left + 1, bottom - top + 1) : Int32Rect.Empty;
        }

        internal static Int32Rect CropFromDrag(Point start, Point end, int width, int height)
        {
            // Coordinates are clamped to 0…size. The low edges are floored and the high edges
            // ceiled, so any pixel the drag partly covers is included.
            int left = (int)Math.Floor(Clamp(Math.Min(start.X, end.X), width));
            int top = (int)Math.Floor(Clamp(Math.Min(start.Y, end.Y), height));
            int right = (int)Math.Ceiling(Clamp(Math.Max(start.X, end.X), width));
            int bottom = (int)Math.Ceiling(Clamp(Math.Max(start.Y, end.Y), height));
            // A drag that collapses to zero width or height after clamping gives Empty.
            if (right <= left || bottom <= top) return Int32Rect.Empty;
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        internal static PngBitmapEncoder CreateEncoder(BitmapSource image, Int32Rect crop, bool whiteBackground)
        {
            BitmapSource source = new CroppedBitmap(image, crop);
            if (whiteBackground)
            {
                int stride = checked(crop.Width * 4);
                byte[] pixels = new byte[checked(stride * crop.Height)];
                source.CopyPixels(pixels, stride, 0);
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    int alpha = pixels[i + 3];
                    for (int channel = 0; channel < 3; channel++)
                        pixels[i + channel] = (byte)((pixels[i + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
                    pixels[i + 3] = 255;
                }
                source = BitmapSource.Create(crop.Width, crop.Height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            }
            return new PngBitmapEncoder { Frames = { BitmapFrame.Create(source) } };
        }

        private static double Clamp(double value, int maximum)
        {
            return Math.Max(0, Math.Min(value, maximum));
        }
    }
}
