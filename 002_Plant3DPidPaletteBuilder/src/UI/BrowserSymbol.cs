/*
 * Wraps a PidSymbol for WPF binding, holding the label, favorite star and light or dark preview
 * the view shows, and raising PropertyChanged after each update method changes them. Tooltip and
 * warning text are computed from the symbol on every read and raise no notifications.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DPidPaletteBuilder.Core;

namespace Plant3DPidPaletteBuilder.UI
{
    internal sealed class BrowserSymbol : INotifyPropertyChanged
    {
        public string Label { get; private set; } = "";
        public string PreviewStatus { get; private set; } = "Preview pending";
        public string FavoriteLabel { get; private set; } = "☆";

        internal BrowserSymbol(Models.PidSymbol symbol)
        {
            Symbol = symbol;
        }

        public Models.PidSymbol Symbol { get; }
        public BitmapSource? Preview { get; private set; }
        public bool IsFavorite { get; private set; }
        public bool IsDark { get; private set; }
        public string ToolTipText => $"{Symbol.DisplayName}\nStyle: {Symbol.StyleName}\nBlock: {Symbol.BlockName}\n{Symbol.ClassPath}\n{Symbol.TaggingMessage}";
        /// <summary>
        /// A missing tag format takes precedence over a missing block; the result is empty when
        /// neither applies.
        /// </summary>
        public string Warning => Symbol.MissingTagFormat
            ? "Missing tag format"
            : Symbol.BlockExists ? "" : "Missing block";
        internal bool PreviewAttempted { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        internal void UpdateLabel(bool useDisplayNames)
        {
            // Only Label is notified here; the label switches between display name and style name.
            Label = useDisplayNames ? Symbol.DisplayName : Symbol.StyleName;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
        }
        internal void SetFavorite(bool value)
        {
            IsFavorite = value;
            // Both the star text and the flag are notified so bindings to either refresh.
            FavoriteLabel = value ? "★" : "☆";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
        }
        internal void UpdatePreview(bool dark)
        {
            IsDark = dark;
            Preview = dark ? Symbol.DarkPreview : Symbol.LightPreview;
            // With no preview, the status falls back in order: the render error if set, else
            // "Preview pending" when the block exists, else "Missing block"; for example, an
            // existing block with no error shows "Preview pending".
            PreviewStatus = Preview is null ? (Symbol.RenderError ?? (Symbol.BlockExists ? "Preview pending" : "Missing block")) : "";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Preview)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewStatus)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDark)));
        }
    }
}
