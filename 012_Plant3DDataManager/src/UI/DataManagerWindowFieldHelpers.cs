/*
 * Two one-way WPF converters color grid cells from field access. Each takes the column's field
 * from the converter parameter and looks it up in the row's Fields. A present entry uses its kind,
 * an absent tag field counts as a tag command, and any other absent field counts as locked and
 * missing. The background converter also paints fields listed in the row's PendingFields with the
 * pending brush, ahead of any access kind.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

/// <summary>
/// Renders a DataManager cell background from its stored FieldAccess state.
/// </summary>
internal sealed class FieldCellBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Static brushes are shared by every cell that uses these converters.
    /// </summary>
    private static readonly Brush Editable = new SolidColorBrush(Color.FromRgb(229, 247, 235));
    private static readonly Brush Locked = new SolidColorBrush(Color.FromRgb(231, 236, 242));
    private static readonly Brush Missing = new SolidColorBrush(Color.FromRgb(220, 227, 235));
    private static readonly Brush TagAction = new SolidColorBrush(Color.FromRgb(255, 236, 188));
    private static readonly Brush Pending = new SolidColorBrush(Color.FromRgb(224, 240, 255));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        CellAccess access = Access(value, parameter);
        // A pending edit overrides the access color, so even a locked cell shows the pending brush
        // once edited.
        if (value is DataManagerRow row
            && row.PendingFields.Contains(ColumnCellContext.From(parameter).Field))
            return Pending;

        // Any kind other than Editable or TagCommand, including Locked, resolves to Locked when
        // the field exists on the row and to Missing otherwise.
        return access.Kind switch
        {
            FieldAccessKind.Editable => Editable,
            FieldAccessKind.TagCommand => TagAction,
            _ => access.IsPresent ? Locked : Missing
        };
    }

    /// <summary>
    /// Binding.DoNothing leaves the bound source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Example: for a row without a tag field, IsTagField is true, so the result is (TagCommand,
    /// present) and the cell gets the tag brush. A non-tag field absent from the row gives (Locked,
    /// absent), which maps to Missing.
    /// </summary>
    private static CellAccess Access(object value, object parameter)
    {
        ColumnCellContext context = ColumnCellContext.From(parameter);
        string field = context.Field;
        if (value is DataManagerRow row && row.Fields.TryGetValue(field, out FieldAccess? access))
            return new CellAccess(access.Kind, true);
        if (!DataManagerWindowFieldHelpers.IsTagField(field))
            return new CellAccess(FieldAccessKind.Locked, false);

        return new CellAccess(FieldAccessKind.TagCommand, true);
    }
}

/// <summary>
/// Mirrors the background converter but ignores pending edits, so an edited cell keeps its
/// access-based text color.
/// </summary>
internal sealed class FieldCellForegroundConverter : IValueConverter
{
    private static readonly Brush Editable = new SolidColorBrush(Color.FromRgb(19, 73, 46));
    private static readonly Brush Locked = new SolidColorBrush(Color.FromRgb(82, 92, 106));
    private static readonly Brush Missing = new SolidColorBrush(Color.FromRgb(124, 133, 146));
    private static readonly Brush TagAction = new SolidColorBrush(Color.FromRgb(111, 67, 11));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        CellAccess access = Access(value, parameter);
        return access.Kind switch
        {
            FieldAccessKind.Editable => Editable,
            FieldAccessKind.TagCommand => TagAction,
            _ => access.IsPresent ? Locked : Missing
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Same lookup as the background converter's Access; the two must change together or
    /// backgrounds and text colors will disagree.
    /// </summary>
    private static CellAccess Access(object value, object parameter)
    {
        ColumnCellContext context = ColumnCellContext.From(parameter);
        string field = context.Field;
        if (value is DataManagerRow row && row.Fields.TryGetValue(field, out FieldAccess? access))
            return new CellAccess(access.Kind, true);
        if (!DataManagerWindowFieldHelpers.IsTagField(field))
            return new CellAccess(FieldAccessKind.Locked, false);

        return new CellAccess(FieldAccessKind.TagCommand, true);
    }
}
