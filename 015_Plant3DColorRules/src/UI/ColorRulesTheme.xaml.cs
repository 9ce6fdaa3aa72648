/*
 * Turns stored rule colours into WPF view data for the colour-set editor, the legend, the property
 * chooser and the set manager list, and bridges to the AutoCAD colour dialog. ValueColorRow and
 * LegendChip get their four brushes from ColorUi.GetChipBrushes. That method converts a RuleColor
 * to a media colour through ToMediaColor, then picks text, border and badge colours from the
 * background's luminance. ValueColorRow keeps its brushes cached and raises change notifications
 * for every computed property that depends on a changed field, so bindings refresh without setters
 * of their own. ColorUi.Pick round-trips a colour through ToAutoCadColor and FromAutoCadColor
 * around the AutoCAD dialog.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.Colors;
using Color = System.Windows.Media.Color;
using Autodesk.AutoCAD.Windows;
using Plant3DColorRules.Core;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.UI
{
    public partial class ColorRulesTheme : ResourceDictionary
    {
        public ColorRulesTheme()
        {
            // Loads the resources declared in the markup half of this partial class; without it
            // the dictionary stays empty.
            InitializeComponent();
        }
    }

    /// <summary>Editable value+color entry for ColorSetEditor.</summary>
    public sealed class ValueColorRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _value;
        private RuleColor _color;
        private int? _count;
        private bool _isEditing;
        /// <summary>
        /// Cached chip brushes, rebuilt only when Color is assigned, so the brush getters below are
        /// plain field reads.
        /// </summary>
        private ChipBrushes _brushes;

        public ValueColorRow(string value, RuleColor color)
        {
            _value = value ?? "";
            // The colour is cloned so that editing this row does not change the RuleColor object
            // held by the source ColorSet; a null colour falls back to ACI 7.
            _color = color?.Clone() ?? RuleColor.FromAci(7);
            _brushes = ColorUi.GetChipBrushes(_color);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Value
        {
            get => _value;
            set
            {
                _value = value ?? "";
                // Value has no equality check, so every assignment notifies. DisplayValue,
                // DisplayFontStyle and ToolTipText are computed from _value, so they are announced
                // as well.
                OnChanged(nameof(Value));
                OnChanged(nameof(DisplayValue));
                OnChanged(nameof(DisplayFontStyle));
                OnChanged(nameof(ToolTipText));
            }
        }

        public RuleColor Color
        {
            get => _color;
            set
            {
                _color = value ?? RuleColor.FromAci(7);
                // Brushes are rebuilt before any notification is raised, so bindings that re-read
                // SwatchBrush or the chip brushes get the new colour rather than the old cache.
                _brushes = ColorUi.GetChipBrushes(_color);
                OnChanged(nameof(Color));
                OnChanged(nameof(SwatchBrush));
                OnChanged(nameof(ColorLabel));
                OnChanged(nameof(ChipBackground));
                OnChanged(nameof(ChipForeground));
                OnChanged(nameof(ChipBorder));
                OnChanged(nameof(BadgeBackground));
                OnChanged(nameof(ToolTipText));
            }
        }

        public int? Count
        {
            get => _count;
            set
            {
                // Null means no scan count is known: CountText becomes empty and the badge
                // collapses.
                _count = value;
                OnChanged(nameof(Count));
                OnChanged(nameof(CountText));
                OnChanged(nameof(CountVisibility));
                OnChanged(nameof(ToolTipText));
            }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                // Returns early on an unchanged value, so toggling to the same state raises no
                // notifications.
                if (_isEditing == value)
                {
                    return;
                }

                _isEditing = value;
                OnChanged(nameof(IsEditing));
                OnChanged(nameof(DisplayVisibility));
                OnChanged(nameof(EditVisibility));
            }
        }

        /// <summary>
        /// Whitespace-only values count as empty. This matches ColorSet.Resolve, which trims before
        /// choosing EmptyValueColor.
        /// </summary>
        public bool IsEmptyValue => string.IsNullOrWhiteSpace(_value);

        public string DisplayValue => IsEmptyValue ? "(empty)" : _value;

        public FontStyle DisplayFontStyle => IsEmptyValue ? FontStyles.Italic : FontStyles.Normal;

        public Brush SwatchBrush => _brushes.Background;

        public Brush ChipBackground => _brushes.Background;

        public Brush ChipForeground => _brushes.Foreground;

        public Brush ChipBorder => _brushes.Border;

        public Brush BadgeBackground => _brushes.Badge;

        public string ColorLabel => _color.Label;

        public string CountText => _count?.ToString() ?? "";

        public Visibility CountVisibility => _count.HasValue ? Visibility.Visible : Visibility.Collapsed;

        public Visibility DisplayVisibility => _isEditing ? Visibility.Collapsed : Visibility.Visible;

        public Visibility EditVisibility => _isEditing ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Example: value "CS300", colour ACI 1, count 1 gives "CS300 · ACI 1 · 1 object in the
        /// last scan" followed by the hint line. A count of 0 gives "0 objects", and a null count
        /// omits the middle part.
        /// </summary>
        public string ToolTipText =>
            DisplayValue + " · " + _color.Label +
            (_count.HasValue ? $" · {_count} object{(_count.Value == 1 ? "" : "s")} in the last scan" : "") +
            "\nClick to change the color. Right-click to rename or remove.";

        /// <summary>
        /// Filters against DisplayValue, so typing "empty" finds blank rows. The filter is trimmed,
        /// and a blank filter matches every row.
        /// </summary>
        public bool Matches(string filter)
        {
            return string.IsNullOrWhiteSpace(filter) ||
                   DisplayValue.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Legend chip with distinct empty / fallback styling and a colour-coded count badge.</summary>
    public sealed class LegendChip
    {
        private readonly ChipBrushes _brushes;

        public LegendChip(RuleColor color, string text, bool isFallback, int? count, string tip = null)
        {
            _brushes = ColorUi.GetChipBrushes(color);
            DisplayValue = text;
            DisplayFontStyle = isFallback ? FontStyles.Italic : FontStyles.Normal;
            Count = count;
            // An explicit tip wins. Otherwise the count is included only when present; this
            // tooltip always uses "objects", even for a count of 1.
            ToolTipText = tip ?? (count.HasValue ? $"{text} · {color.Label} · {count} objects" : text + " · " + color.Label);
        }

        public string DisplayValue { get; }

        public FontStyle DisplayFontStyle { get; }

        public int? Count { get; }

        public string ToolTipText { get; }

        public string CountText => Count?.ToString() ?? "";

        public Visibility CountVisibility => Count.HasValue ? Visibility.Visible : Visibility.Collapsed;

        public Brush ChipBackground => _brushes.Background;

        public Brush ChipForeground => _brushes.Foreground;

        public Brush ChipBorder => _brushes.Border;

        public Brush BadgeBackground => _brushes.Badge;
    }

    /// <summary>A property entry presented in the chooser dialog.</summary>
    public sealed class PropertyOption
    {
        public PropertyOption(Plant.PropertyCatalogItem item)
        {
            Item = item;
        }

        public Plant.PropertyCatalogItem Item { get; }

        public string ColumnName => Item.ColumnName;

        /// <summary>
        /// Falls back to the raw column name when there is no display name.
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(Item.DisplayName) ? Item.ColumnName : Item.DisplayName;

        /// <summary>
        /// Shows the column name as a subtitle only when it differs from the title, ignoring case.
        /// A column "Size" with display name "size" gets no subtitle.
        /// </summary>
        public string Subtitle =>
            !string.Equals(Title, Item.ColumnName, StringComparison.OrdinalIgnoreCase) ? Item.ColumnName : "";

        public Visibility SubtitleVisibility => Subtitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public string ClassCountText =>
            Item.ClassCount == 1 ? "1 class" : $"{Item.ClassCount} classes";

        public string ListText => Item.ListText;

        /// <summary>
        /// Besides Item.Matches, which searches the formatted label, this also searches the raw
        /// column name, so users can filter by either form.
        /// </summary>
        public bool Matches(string filter) =>
            string.IsNullOrWhiteSpace(filter) ||
            Item.Matches(filter) ||
            Item.ColumnName.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        public override string ToString() => Item.Label;
    }

    /// <summary>A color-set entry presented in the manager list.</summary>
    public sealed class SetListItem
    {
        public SetListItem(ColorSetEntry entry, bool isActive)
        {
            Entry = entry;
            IsActive = isActive;
        }

        public ColorSetEntry Entry { get; }

        public bool IsActive { get; }

        public string Name => string.IsNullOrWhiteSpace(Entry.Name) ? "(unnamed)" : Entry.Name;

        public bool IsReadOnly => Entry.IsReadOnly;

        /// <summary>
        /// Any origin other than Shared or Project is presented as Local.
        /// </summary>
        public string OriginText =>
            Entry.Origin switch
            {
                ColorSetOrigin.Shared => "Shared",
                ColorSetOrigin.Project => "Project",
                _ => "Local"
            };

        public string OriginToolTip =>
            Entry.Origin switch
            {
                ColorSetOrigin.Shared => "Shared Admin Folder – read only. Duplicate to Local to edit.",
                ColorSetOrigin.Project => "From Project Setup – read only. Duplicate to Local to edit.",
                _ => "Your local color set – editable."
            };

        /// <summary>
        /// A blank property name gives "no property". Pipeline-group sets read "group · Name";
        /// component sets read "by Name".
        /// </summary>
        public string PropertyText =>
            !string.IsNullOrWhiteSpace(Entry.Set.PropertyName)
                ? (Entry.Set.PropertySource == ColorPropertySource.PipelineGroup
                    ? "group · " + Entry.Set.PropertyName
                    : "by " + Entry.Set.PropertyName)
                : "no property";

        public string ValuesText =>
            Entry.Set.Values.Count == 1 ? "1 value" : $"{Entry.Set.Values.Count} values";

        public Visibility LockVisibility => Entry.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ActiveVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows placeholder text when the bound string is null or empty.</summary>
    public sealed class EmptyTextVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public static readonly EmptyTextVisibilityConverter Instance = new EmptyTextVisibilityConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a string, including null, counts as empty and shows the
            // placeholder.
            return string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class InverseBoolConverter : System.Windows.Data.IValueConverter
    {
        public static readonly InverseBoolConverter Instance = new InverseBoolConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-bool input is treated as false and yields true.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack mirrors Convert, so a two-way binding stays inverted in both directions.
            return !(value is bool b && b);
        }
    }

    /// <summary>RuleColor ↔ WPF helpers + the AutoCAD ACI palette dialog.</summary>
    internal static class ColorUi
    {
        /// <summary>Classic AutoCAD ACI colors offered as quick choices.</summary>
        public static readonly short[] Palette =
        {
            1, 3, 5, 2, 6, 4, 30, 150, 210, 40, 90, 250, 12, 130, 190, 70
        };

        /// <summary>
        /// Null gives Transparent and RGB colours pass through unchanged. ACI indices are clamped
        /// to 1–255 before lookup, so 0 becomes 1 and 300 becomes 255. The packed result holds red
        /// in bits 16–23, green in bits 8–15 and blue in bits 0–7. Any lookup failure yields Gray.
        /// </summary>
        public static Color ToMediaColor(RuleColor color)
        {
            if (color == null)
            {
                return System.Windows.Media.Colors.Transparent;
            }

            if (color.Kind == RuleColorKind.Rgb)
            {
                return Color.FromRgb(color.R, color.G, color.B);
            }

            try
            {
                int rgb = EntityColor.LookUpRgb((byte)Math.Max(1, Math.Min(255, (int)color.Aci)));
                return Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
            }
            catch
            {
                return System.Windows.Media.Colors.Gray;
            }
        }

        public static Brush ToBrush(RuleColor color)
        {
            var brush = new SolidColorBrush(ToMediaColor(color));
            // Freezing makes the brush immutable, which WPF can share without change tracking.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Chip styling with readable contrast: dark text on a light colour and
        /// light text on a dark colour, with a darker border of the same hue and a matching count badge.
        /// </summary>
        public static ChipBrushes GetChipBrushes(RuleColor color)
        {
            var background = ToMediaColor(color);
            // The threshold is 0.42. White scores 1.0 and pure green 0.7152, so both count as
            // light and get slate text. Pure red scores 0.2126 and gets white text.
            bool light = RelativeLuminance(background) > 0.42;

            var foreground = light
                ? Color.FromRgb(31, 40, 51)        // deep slate on light colours
                : System.Windows.Media.Colors.White;

            // The border is the same hue at 72 percent of each channel; for example (200, 100, 0)
            // becomes (144, 72, 0).
            var border = Color.FromRgb(
                Darken(background.R),
                Darken(background.G),
                Darken(background.B));

            // The badge is translucent white over light chips (alpha 0x70) and translucent black
            // over dark ones (alpha 0x48), so it stays visible against either.
            var badge = light
                ? Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF)
                : Color.FromArgb(0x48, 0x00, 0x00, 0x00);

            return new ChipBrushes(
                Freeze(background),
                Freeze(foreground),
                Freeze(border),
                Freeze(badge));
        }

        /// <summary>
        /// The cast truncates: 255 × 0.72 = 183.6 becomes 183.
        /// </summary>
        private static byte Darken(byte channel) => (byte)(channel * 0.72);

        private static double RelativeLuminance(Color c)
        {
            // Linearises an sRGB channel: small values are divided by 12.92, and larger ones use
            // the 2.4 power curve. The results are then weighted by the eye's sensitivity to red,
            // green and blue.
            static double Channel(byte value)
            {
                double scaled = value / 255.0;
                return scaled <= 0.03928 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
            }

            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        private static Brush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Opens the AutoCAD color dialog for a richer colour choice than the fixed
        /// swatch list. Returns null if cancelled.
        /// </summary>
        public static RuleColor Pick(RuleColor current)
        {
            try
            {
                // A null current colour opens the dialog on ACI 7.
                var source = current ?? RuleColor.FromAci(7);
                var dialog = new ColorDialog();
                // Hides the ByBlock and ByLayer choices, which a RuleColor cannot hold.
                dialog.IncludeByBlockByLayer = false;
                dialog.Color = ToAutoCadColor(source);
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    // Cancel returns null, just like a failure below, so callers should treat null
                    // as "keep the current colour".
                    return null;
                }

                return FromAutoCadColor(dialog.Color);
            }
            catch
            {
                // The dialog is a convenience; the inline swatches still work if it fails.
                return null;
            }
        }

        public static Autodesk.AutoCAD.Colors.Color ToAutoCadColor(RuleColor color)
        {
            if (color.Kind == RuleColorKind.Rgb)
            {
                return Autodesk.AutoCAD.Colors.Color.FromRgb(color.R, color.G, color.B);
            }

            // Uses the same 1–255 clamp as ToMediaColor, so the dialog opens on the colour the
            // swatch shows.
            return Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                ColorMethod.ByAci,
                Math.Max((short)1, Math.Min((short)255, color.Aci)));
        }

        public static RuleColor FromAutoCadColor(Autodesk.AutoCAD.Colors.Color color)
        {
            if (color == null)
            {
                return null;
            }

            // Indexed colours stay ACI so that they round-trip as indices. Any other method is
            // stored as its RGB components.
            if (color.IsByAci || color.ColorMethod == ColorMethod.ByAci)
            {
                return RuleColor.FromAci(color.ColorIndex);
            }

            return RuleColor.FromRgb(color.Red, color.Green, color.Blue);
        }
    }

    /// <summary>
    /// Holds the four brushes a chip binds to. GetChipBrushes fills it with frozen brushes, which
    /// row and chip getters then return directly.
    /// </summary>
    internal sealed class ChipBrushes
    {
        public ChipBrushes(Brush background, Brush foreground, Brush border, Brush badge)
        {
            Background = background;
            Foreground = foreground;
            Border = border;
            Badge = badge;
        }

        public Brush Background { get; }

        public Brush Foreground { get; }

        public Brush Border { get; }

        public Brush Badge { get; }
    }
}
