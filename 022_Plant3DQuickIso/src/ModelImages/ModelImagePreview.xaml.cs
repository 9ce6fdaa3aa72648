/*
 * Dialog that previews a transparent model image, lets the user crop it and saves it as PNG. The
 * image is fitted inside the Stage at a uniform scale, and the displayed rectangle is kept in
 * _display so mouse positions can be mapped to image pixels. Mouse down, move and up on the Stage
 * define a crop, and the buttons reset it to the whole image or to the visible model's bounds.
 * Saving either closes the dialog with SavedPath set or, on a name clash, offers a suggested name.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Plant3DQuickIso.ModelImages
{
    internal partial class ModelImagePreview : Window
    {
        private readonly BitmapSource _image;
        private readonly string _folder;
        /// <summary>
        /// The whole image, used both for resetting and for the no-crop fallback.
        /// </summary>
        private readonly Int32Rect _fullImage;
        /// <summary>
        /// Tight bounds of visible pixels, or the whole image when nothing is visible.
        /// </summary>
        private readonly Int32Rect _automaticCrop;
        /// <summary>
        /// Current crop in image pixels; this rectangle is what gets saved.
        /// </summary>
        private Int32Rect _crop;
        /// <summary>
        /// Where the image sits inside the Stage, in Stage coordinates; it stays empty until the
        /// first layout.
        /// </summary>
        private Rect _display;
        /// <summary>
        /// Set while a drag is in progress; null means mouse moves are ignored.
        /// </summary>
        private Point? _dragStart;

        internal ModelImagePreview(BitmapSource image, string scope, string folder, string fileName)
        {
            _image = image;
            _folder = folder;
            _fullImage = new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight);
            Int32Rect bounds = ModelImagePixels.FindAlphaBounds(image);
            bool canCrop = bounds != Int32Rect.Empty;
            _automaticCrop = canCrop ? bounds : _fullImage;
            _crop = _automaticCrop;
            InitializeComponent();
            ImagePreview.Source = image;
            AutoCropButton.IsEnabled = canCrop;
            if (!canCrop) CropHint.Text = "No visible model geometry to crop.";
            ScopeText.Text = scope;
            FolderText.Text = folder;
            FolderText.ToolTip = folder;
            FileName.Text = fileName;
            Loaded += delegate
            {
                FileName.Focus();
                FileName.SelectAll();
            };
            // Before layout _display is empty, so this only fills in the size text.
            DrawCrop();
        }

        internal string SavedPath { get; private set; }

        private void StageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Uniform fit, centred; e.g. a 1000×500 stage and an 800×800 image give scale 0.625
            // and a 500×500 area 250 from the left.
            double scale = Math.Min(Stage.ActualWidth / _image.PixelWidth, Stage.ActualHeight / _image.PixelHeight);
            // A stage not yet laid out has zero size, which would make an empty display area.
            if (scale <= 0) return;
            double width = _image.PixelWidth * scale, height = _image.PixelHeight * scale;
            _display = new Rect((Stage.ActualWidth - width) / 2, (Stage.ActualHeight - height) / 2, width, height);
            Place(ImageBackground, _display);
            DrawCrop();
        }

        private void StartCrop(object sender, MouseButtonEventArgs e)
        {
            var point = e.GetPosition(Stage);
            // A drag starts only inside the shown image, after layout, and once the mouse is
            // captured, so moves outside the Stage still reach UpdateCrop.
            if (_display.Width > 0 && _display.Contains(point) && Stage.CaptureMouse())
            {
                _dragStart = point;
                e.Handled = true;
            }
        }

        private void UpdateCrop(object sender, MouseEventArgs e)
        {
            if (_dragStart == null) return;
            Point start = _dragStart.Value, point = e.GetPosition(Stage);
            // Moves under 3 units on either axis are ignored, so a plain click does not replace
            // the crop with a sliver.
            if (Math.Abs(start.X - point.X) < 3 || Math.Abs(start.Y - point.Y) < 3) return;
            Int32Rect crop = ModelImagePixels.CropFromDrag(ToPixel(start), ToPixel(point), _image.PixelWidth, _image.PixelHeight);
            if (crop == Int32Rect.Empty) return;
            _crop = crop;
            DrawCrop();
        }

        private void FinishCrop(object sender, MouseButtonEventArgs e)
        {
            // The release point is applied as the last move before capture is dropped.
            UpdateCrop(sender, e);
            Stage.ReleaseMouseCapture();
        }

        /// <summary>
        /// Clearing the start makes UpdateCrop ignore moves once capture is gone.
        /// </summary>
        private void LoseCropCapture(object sender, MouseEventArgs e) { _dragStart = null; }

        private void ResetCrop(object sender, RoutedEventArgs e)
        {
            _crop = _fullImage;
            DrawCrop();
        }

        private void AutoCrop(object sender, RoutedEventArgs e)
        {
            _crop = _automaticCrop;
            DrawCrop();
        }

        private void DrawCrop()
        {
            CropInfo.Text = string.Format("{0} × {1} px", _crop.Width, _crop.Height);
            // No frame or shade is drawn while the crop is the whole image or before layout.
            bool cropped = _crop != _fullImage && _display.Width > 0;
            CropFrame.Visibility = CropShade.Visibility = cropped ? Visibility.Visible : Visibility.Collapsed;
            if (!cropped) return;
            double scale = _display.Width / _image.PixelWidth;
            var crop = new Rect(_display.Left + _crop.X * scale, _display.Top + _crop.Y * scale,
                _crop.Width * scale, _crop.Height * scale);
            Place(CropFrame, crop);
            // The shade covers the displayed image minus the crop rectangle.
            CropShade.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(_display), new RectangleGeometry(crop));
        }

        private Point ToPixel(Point point)
        {
            // Inverts the display mapping in StageSizeChanged, turning Stage coordinates into
            // image pixels.
            return new Point((point.X - _display.Left) * _image.PixelWidth / _display.Width,
                (point.Y - _display.Top) * _image.PixelHeight / _display.Height);
        }

        private static void Place(FrameworkElement element, Rect rectangle)
        {
            Canvas.SetLeft(element, rectangle.Left);
            Canvas.SetTop(element, rectangle.Top);
            element.Width = rectangle.Width;
            element.Height = rectangle.Height;
        }

        private void ChangeBackground(object sender, RoutedEventArgs e)
        {
            // This changes only the preview backdrop; the saved file's background comes from the
            // same check in SaveImage.
            ImageBackground.Background = WhiteBackground.IsChecked == true
                ? Brushes.White : (Brush)FindResource("TransparencyChecker");
        }

        private void SaveImage(object sender, RoutedEventArgs e)
        {
            try
            {
                string original = FileName.Text;
                var encoder = ModelImagePixels.CreateEncoder(_image, _crop, WhiteBackground.IsChecked == true);
                string saved;
                // A false result gets a suggested name and a message instead of a closed dialog,
                // so the user can confirm the new name.
                if (ModelImageFiles.TryPublish(_folder, original, encoder.Save, out saved))
                {
                    SavedPath = saved;
                    // Setting DialogResult closes the dialog, and the caller reads SavedPath.
                    DialogResult = true;
                    return;
                }
                FileName.Text = ModelImageFiles.SuggestName(_folder, original);
                FileName.SelectAll();
                FileName.Focus();
                SaveStatus.Text = "That name already exists. Review the new name and save again.";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is InvalidOperationException)
            {
                // The listed failure types are shown in the dialog so the user can change the name
                // or folder and retry; any other exception propagates.
                SaveStatus.Text = ex.Message;
            }
        }
    }
}
