/*
 * Supplies list thumbnails from a row and a visibility flag: the part's own preview when one can
 * be read, else its category icon, memoised per row.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.UI;

public sealed class QuickAccessThumbnailConverter : IMultiValueConverter
{
    private readonly Dictionary<SpecSearchRow, ImageSource?> _cache = [];

    /// <summary>
    /// Defaults to false, so nothing is read or cached until a caller supplies a condition.
    /// </summary>
    internal Func<bool> CanRead { get; set; } = () => false;

    internal Func<SpecSearchRow, ImageSource?> PreviewReader { get; set; } = QuickAccessPartPreview.Read;

    public object? Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (values.Length < 2
            || values[0] is not SpecSearchRow row
            || values[1] is not true
            || !CanRead())
            return null;
        if (_cache.TryGetValue(row, out var cached))
            return cached;

        ImageSource? preview;
        try
        {
            preview = PreviewReader(row);
        }
        catch
        {
            preview = null;
        }

        // Categories must hold a definition for every category Classify returns, since First
        // throws otherwise.
        if (preview == null && QuickAccessCatalog.Classify(row) is { } category)
            preview = QuickAccessIconSource.Create(
                QuickAccessCatalog.Categories
                    .First(definition => definition.Category == category)
                    .IconKey,
                32);
        // Null results are cached too, so a row without a preview is not re-read; at 512 entries
        // the whole cache is dropped rather than evicting single rows.
        if (_cache.Count >= 512) _cache.Clear();
        _cache[row] = preview;
        return preview;
    }

    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    internal void Clear()
    {
        _cache.Clear();
    }
}
