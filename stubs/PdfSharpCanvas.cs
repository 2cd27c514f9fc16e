// Stand-in for PDFsharp-WPF's XGraphics.FromCanvas, which no registry serves. A renderer is not
// rebuilt here: the XGraphics draws on a page of the given size in a throw-away PdfDocument, so
// SlipPdf.CreatePrintDocument lays out and measures every slip (and refuses text that doesn't
// fit) while the WPF canvas itself stays blank.
using System.Windows.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SkolskaNaplata.Printing;

public static class PdfSharpCanvas
{
    extension(XGraphics)
    {
        public static XGraphics FromCanvas(Canvas canvas, XSize size, XGraphicsUnit unit)
        {
            var page = new PdfDocument().AddPage();
            page.Width = XUnitPt.FromPoint(new XUnit(size.Width, unit).Point);
            page.Height = XUnitPt.FromPoint(new XUnit(size.Height, unit).Point);
            return XGraphics.FromPdfPage(page, unit);
        }
    }
}
