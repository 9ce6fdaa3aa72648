// Stand-in for the CAD host's API: Autodesk.AutoCAD.Colors (Color, ColorMethod, EntityColor, Transparency).
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Imitates the host's color types. Color and EntityColor carry a color method with either an
    /// ACI index or RGB values, and AciPalette computes index-to-RGB and nearest-index lookups for
    /// both. Transparency pairs a method with an alpha value.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200 }
    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public static class AciPalette
    {
        private static readonly int[] Basic = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        /// <summary>
        /// Palette colors are computed here rather than read from the host's fixed table: 0–9 come
        /// from Basic, 250–255 are grays, and 10–249 are derived from hue and shade. The results
        /// can therefore differ slightly from the host's values.
        /// </summary>
        public static int Rgb(int index)
        {
            if (index >= 0 && index < Basic.Length) return Basic[index];
            if (index >= 250 && index <= 255) { var g = 51 + (index - 250) * 41; if (g > 255) g = 255; return (g << 16) | (g << 8) | g; }
            if (index < 10 || index > 249) return 0xFFFFFF;
            var hue = (index - 10) / 10 * 15.0; var shade = (index - 10) % 10;
            var v = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[shade]; var s = shade % 2 == 0 ? 1.0 : 0.5;
            var c = v * s; var x = c * (1 - Math.Abs(hue / 60 % 2 - 1)); var m = v - c;
            double r = 0, gg = 0, b = 0; var h = (int)(hue / 60) % 6;
            switch (h) { case 0: r = c; gg = x; break; case 1: r = x; gg = c; break; case 2: gg = c; b = x; break; case 3: gg = x; b = c; break; case 4: r = x; b = c; break; default: r = c; b = x; break; }
            return ((int)Math.Round((r + m) * 255) << 16) | ((int)Math.Round((gg + m) * 255) << 8) | (int)Math.Round((b + m) * 255);
        }
        public static short Nearest(byte r, byte g, byte b)
        {
            short best = 7; var bestD = double.MaxValue;
            for (short i = 1; i < 256; i++) { var c = Rgb(i); double dr = (c >> 16 & 255) - r, dg = (c >> 8 & 255) - g, db = (c & 255) - b; var d = dr * dr + dg * dg + db * db; if (d < bestD) { bestD = d; best = i; } }
            return best;
        }
    }

    public sealed class Color : IEquatable<Color>, IDisposable
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; _index = index; Red = r; Green = g; Blue = b; }
        private readonly short _index;
        public ColorMethod ColorMethod { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public short ColorIndex => ColorMethod switch { ColorMethod.ByLayer => 256, ColorMethod.ByBlock => 0, ColorMethod.ByColor => AciPalette.Nearest(Red, Green, Blue), _ => _index };
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsNone => ColorMethod == ColorMethod.None;
        public bool IsForeground => ColorMethod == ColorMethod.Foreground;
        public string ColorName => ColorMethod == ColorMethod.ByAci ? _index.ToString() : "";
        /// <summary>
        /// Always empty in this stub, since color-book colors are not represented.
        /// </summary>
        public string BookName => "";
        public string ColorNameForDisplay => ColorMethod switch { ColorMethod.ByLayer => "ByLayer", ColorMethod.ByBlock => "ByBlock", ColorMethod.ByAci => _index.ToString(), _ => $"{Red},{Green},{Blue}" };
        public EntityColor EntityColor => new EntityColor(ColorMethod, ColorIndex, Red, Green, Blue);
        public System.Drawing.Color ColorValue
        {
            get
            {
                if (ColorMethod == ColorMethod.ByColor) return System.Drawing.Color.FromArgb(Red, Green, Blue);
                var rgb = AciPalette.Rgb(ColorMethod == ColorMethod.ByAci ? _index : 7); return System.Drawing.Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            }
        }
        public static Color FromColorIndex(ColorMethod method, short index) => method switch
        {
            ColorMethod.ByLayer => new Color(ColorMethod.ByLayer, 256, 0, 0, 0),
            ColorMethod.ByBlock => new Color(ColorMethod.ByBlock, 0, 0, 0, 0),
            _ => index == 256 ? new Color(ColorMethod.ByLayer, 256, 0, 0, 0) : index == 0 ? new Color(ColorMethod.ByBlock, 0, 0, 0, 0) : new Color(method, index, 0, 0, 0),
        };
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColor(System.Drawing.Color color) => FromRgb(color.R, color.G, color.B);
        public static Color FromEntityColor(EntityColor c) => c.ColorMethod == ColorMethod.ByColor ? FromRgb(c.Red, c.Green, c.Blue) : FromColorIndex(c.ColorMethod, c.ColorIndex);
        /// <summary>
        /// bookName is ignored. A non-numeric colorName falls back to ACI 7 rather than resolving
        /// to a book color.
        /// </summary>
        public static Color FromNames(string colorName, string bookName) => short.TryParse(colorName, out var i) ? FromColorIndex(ColorMethod.ByAci, i) : FromColorIndex(ColorMethod.ByAci, 7);
        public Color Clone() => new Color(ColorMethod, _index, Red, Green, Blue);
        public bool Equals(Color? o) => o != null && o.ColorMethod == ColorMethod && o._index == _index && o.Red == Red && o.Green == Green && o.Blue == Blue;
        public override bool Equals(object? obj) => Equals(obj as Color);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (_index << 16) ^ (Red << 8) ^ Green ^ (Blue << 4);
        public override string ToString() => ColorNameForDisplay;
        public static bool operator ==(Color? a, Color? b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(Color? a, Color? b) => !(a == b);
        internal string Encode() => $"{(int)ColorMethod},{_index},{Red},{Green},{Blue}";
        internal static Color Decode(string s) { var p = s.Split(','); return new Color((ColorMethod)int.Parse(p[0]), short.Parse(p[1]), byte.Parse(p[2]), byte.Parse(p[3]), byte.Parse(p[4])); }
        public void Dispose() { }
    }

    public struct EntityColor
    {
        public EntityColor(ColorMethod method, short index, byte red, byte green, byte blue) { ColorMethod = method; ColorIndex = index; Red = red; Green = green; Blue = blue; }
        public EntityColor(byte red, byte green, byte blue) : this(ColorMethod.ByColor, 0, red, green, blue) { }
        public EntityColor(ColorMethod method) : this(method, method == ColorMethod.ByLayer ? (short)256 : (short)0, 0, 0, 0) { }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public static int LookUpRgb(byte colorIndex) => AciPalette.Rgb(colorIndex);
        public static byte LookUpAci(byte red, byte green, byte blue) => (byte)AciPalette.Nearest(red, green, blue);
        public EntityColor(ColorMethod method, short index) : this(method, index, 0, 0, 0) { }
    }

    public struct Transparency : IEquatable<Transparency>
    {
        public Transparency(byte alpha) { TransparencyMethod = TransparencyMethod.ByAlpha; Alpha = alpha; }
        public Transparency(TransparencyMethod method) { TransparencyMethod = method; Alpha = 255; }
        public TransparencyMethod TransparencyMethod { get; }
        public byte Alpha { get; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public bool IsClear => IsByAlpha && Alpha == 0;
        public bool IsSolid => IsByAlpha && Alpha == 255;
        public bool IsInvalid => TransparencyMethod == TransparencyMethod.ErrorValue;
        public bool Equals(Transparency o) => o.TransparencyMethod == TransparencyMethod && o.Alpha == Alpha;
        public override bool Equals(object? obj) => obj is Transparency t && Equals(t);
        public override int GetHashCode() => ((int)TransparencyMethod << 8) | Alpha;
        public override string ToString() => IsByAlpha ? Alpha.ToString() : TransparencyMethod.ToString();
        public static bool operator ==(Transparency a, Transparency b) => a.Equals(b);
        public static bool operator !=(Transparency a, Transparency b) => !a.Equals(b);
    }
}
