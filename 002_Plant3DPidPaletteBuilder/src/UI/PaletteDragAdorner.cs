using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Plant3DPidPaletteBuilder.UI;

/// <summary>
/// Drawn over the builder during a palette drag: a card with the first item's icon and title (and
/// how many items move) that follows the pointer, and the insertion line where they will land.
/// </summary>
internal sealed class PaletteDragAdorner : Adorner
{
    private readonly ImageSource? _icon;
    private readonly string _title;
    private readonly int _count;
    private readonly bool _copy;
    private Point _position;
    private Rect? _insertion;

    public PaletteDragAdorner(UIElement adornedElement, ImageSource? icon, string title, int count, bool copy)
        : base(adornedElement)
    {
        _icon = icon;
        _title = title;
        _count = count;
        _copy = copy;
        IsHitTestVisible = false;
    }

    /// <summary>The pointer position in the adorned element's coordinates.</summary>
    public void SetPosition(Point position)
    {
        _position = position;
        InvalidateVisual();
    }

    /// <summary>The insertion line's rectangle in the adorned element's coordinates; null hides it.</summary>
    public void SetInsertion(Rect? insertion)
    {
        _insertion = insertion;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        if (_insertion is { } line)
            context.DrawRectangle(SystemColors.HighlightBrush, null, line);

        var text = (_copy ? "+ " : "") + _title + (_count > 1 ? $"  ({_count})" : "");
        var label = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            SystemFonts.MessageFontSize, SystemColors.ControlTextBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double iconSize = _icon is null ? 0 : 32;
        // The card sits just below and right of the pointer so it never covers the drop point.
        var card = new Rect(_position.X + 14, _position.Y + 14,
            iconSize + label.Width + (iconSize > 0 ? 18 : 12), Math.Max(iconSize, label.Height) + 8);
        var background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));
        context.DrawRoundedRectangle(background, new Pen(SystemColors.ActiveBorderBrush, 1), card, 3, 3);
        if (_icon is not null)
            context.DrawImage(_icon, new Rect(card.X + 4, card.Y + 4, iconSize, iconSize));
        context.DrawText(label, new Point(card.X + (iconSize > 0 ? iconSize + 10 : 6), card.Y + (card.Height - label.Height) / 2));
    }
}
