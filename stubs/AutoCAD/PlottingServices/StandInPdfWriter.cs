// Stand-in for the CAD host's plot output: the PDF the host's plot and publish engines write. Each
// sheet is a plain page of the sheet's paper size with a frame, bookmarked with the sheet's title.
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Autodesk.AutoCAD.PlottingServices
{
    internal sealed class StandInPdfSheet
    {
        public StandInPdfSheet(string title, double width, double height, double millimetresPerUnit)
        { Title = title; Width = width; Height = height; MillimetresPerUnit = millimetresPerUnit; }
        public string Title { get; }
        public double Width { get; }
        public double Height { get; }
        public double MillimetresPerUnit { get; }
    }

    internal static class StandInPdfWriter
    {
        private const double PointsPerMillimetre = 72.0 / 25.4;

        public static void Write(string path, IReadOnlyList<StandInPdfSheet> sheets)
        {
            var document = new PdfDocument();
            document.Info.Title = sheets.Count == 1 ? sheets[0].Title : System.IO.Path.GetFileNameWithoutExtension(path);
            foreach (var sheet in sheets)
            {
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(sheet.Width * sheet.MillimetresPerUnit * PointsPerMillimetre);
                page.Height = XUnit.FromPoint(sheet.Height * sheet.MillimetresPerUnit * PointsPerMillimetre);
                using (var graphics = XGraphics.FromPdfPage(page))
                    graphics.DrawRectangle(XPens.Black, 10, 10, page.Width.Point - 20, page.Height.Point - 20);
                document.Outlines.Add(sheet.Title, page);
            }
            document.Save(path);
        }
    }
}
