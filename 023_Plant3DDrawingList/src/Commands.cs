using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingList.Config;
using Plant3DDrawingList.UI;

namespace Plant3DDrawingList
{
    /// <summary>
    /// AutoCAD command entry points.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Opens the drawing-list generator window. The optional profile path
        /// launches the generator pre-selected on a specific profile.
        /// </summary>
        public static void ShowGenerator(string profilePath = null)
        {
            // On a machine with no shared configuration yet, do not launch the
            // generator. Direct the user to create one first.
            if (DrawingListProfileStore.LoadCatalog().Count == 0)
            {
                MessageBox.Show(
                    "No shared Drawing List configurations were found. Create one in GarmeVia Settings first.",
                    "Drawing List Generator",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The profile path is passed through unchanged; when null the generator picks its own
            // initial profile.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new DrawingListGeneratorWindow(profilePath));
        }

        /// <summary>
        /// The configurator opens even with no saved configurations, since it is where the first
        /// one is created.
        /// </summary>
        public static void Configure() => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new DrawingListConfiguratorWindow());
    }
}
