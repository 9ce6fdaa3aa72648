/*
 * Holds the fixed mesh quality settings used by the 3D export. It derives a per-part surface
 * tolerance from the part's three extents and turns an indexed or RGB color into a triple of
 * fractions from 0 to 1.
 */
using System;

namespace Plant3DInteractiveExport.ThreeD
{
    internal static class TessellationQuality
    {
        internal const double NormalDeviationDegrees = 5;
        internal const double RelativeSurfaceDeviation = 0.0005;
        internal const ushort MaximumGrid = 4096;
        internal const int PipeRadialSegments = 96;

        internal static double SurfaceDeviation(double xSize, double ySize, double zSize)
        {
            var sizes = new[] { xSize, ySize, zSize };
            foreach (var value in sizes)
            {
                // Each extent is checked before sorting, so one NaN, infinity or negative value
                // rejects the whole part.
                if (!Finite(value) || value < 0)
                    throw new ArgumentOutOfRangeException("xSize", "Part extents must be finite and nonnegative.");
            }
            Array.Sort(sizes);
            // After sorting, index 1 is the middle extent. A 10 x 0 x 200 part uses 10 and gets
            // 0.005. A part with only one nonzero extent, such as 0 x 0 x 50, falls back to the
            // largest and gets 0.025.
            var dimension = sizes[1] > 0 ? sizes[1] : sizes[2];
            if (dimension <= 0)
                throw new ArgumentOutOfRangeException("xSize", "Part extents have no size.");
            var deviation = dimension * RelativeSurfaceDeviation;
            // A very small positive extent can still round the product down to zero, so the result
            // is checked again.
            if (!Finite(deviation) || deviation <= 0)
                throw new ArgumentOutOfRangeException("xSize", "Part extents cannot produce a usable surface tolerance.");
            return deviation;
        }

        internal static double[] DisplayColor(bool indexedColor, short colorIndex, byte red, byte green, byte blue)
        {
            // Index 7 becomes a fixed light grey instead of its stored RGB. Every other case
            // divides each byte by 255, so 255 maps to 1.0.
            if (indexedColor && colorIndex == 7)
                return new[] { 0.78, 0.78, 0.78 };
            return new[] { red / 255.0, green / 255.0, blue / 255.0 };
        }

        private static bool Finite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }
    }
}
