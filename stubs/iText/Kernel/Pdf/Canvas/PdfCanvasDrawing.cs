// Stand-in for iText 7's PdfCanvas (iText.Kernel.Pdf.Canvas): paths, colours, text and images.
using System.Text;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Extgstate;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas
{
    public partial class PdfCanvas
    {
        // Control points at this fraction of the radius make four Bezier curves a circle.
        private const double Kappa = 0.5522847498;

        private PdfFont _font;

        public PdfCanvas SetFillColor(Color color) => Op("rg", Components(color));

        public PdfCanvas SetStrokeColor(Color color) => Op("RG", Components(color));

        public PdfCanvas SetLineWidth(float width) => Op("w", width);

        public PdfCanvas SetExtGState(PdfExtGState state) =>
            Op(_resources.AddResource(state.GetPdfObject(), PdfName.ExtGState, "Gs") + " gs");

        public PdfCanvas Rectangle(double x, double y, double width, double height) => Op("re", x, y, width, height);

        /// <summary>The ellipse inside the box from (x1, y1) to (x2, y2).</summary>
        public PdfCanvas Ellipse(double x1, double y1, double x2, double y2)
        {
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2, rx = (x2 - x1) / 2, ry = (y2 - y1) / 2;
            double kx = rx * Kappa, ky = ry * Kappa;
            MoveTo(cx + rx, cy);
            Op("c", cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry);
            Op("c", cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy);
            Op("c", cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry);
            return Op("c", cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy);
        }

        public PdfCanvas MoveTo(double x, double y) => Op("m", x, y);

        public PdfCanvas LineTo(double x, double y) => Op("l", x, y);

        public PdfCanvas Fill() => Op("f");

        public PdfCanvas Stroke() => Op("S");

        public PdfCanvas FillStroke() => Op("B");

        public PdfCanvas EndPath() => Op("n");

        public PdfCanvas BeginText() => Op("BT");

        public PdfCanvas EndText() => Op("ET");

        public PdfCanvas SetFontAndSize(PdfFont font, float size)
        {
            _font = font;
            // One font object serves every form and page that shows it.
            font.MakeIndirect(_document);
            return Op(_resources.AddResource(font.GetPdfObject(), PdfName.Font, "F") + " " + Number(size) + " Tf");
        }

        public PdfCanvas MoveText(double x, double y) => Op("Td", x, y);

        /// <summary>Shows the text in the current font's codes, written as a hex string.</summary>
        public PdfCanvas ShowText(string text)
        {
            var hex = new StringBuilder("<");
            foreach (byte b in _font.ConvertToBytes(text)) hex.Append(b.ToString("X2"));
            return Op(hex.Append("> Tj").ToString());
        }

        /// <summary>Paints the XObject under the matrix; an image fills the unit square, so a and d are its size.</summary>
        public PdfCanvas AddXObjectWithTransformationMatrix(PdfXObject xObject, float a, float b, float c, float d, float e, float f)
        {
            // One image object serves every form and page that paints it.
            xObject.GetPdfObject().MakeIndirect(_document);
            SaveState();
            ConcatMatrix(a, b, c, d, e, f);
            AddXObject(xObject);
            return RestoreState();
        }

        private static double[] Components(Color color)
        {
            float[] v = color.GetColorValue();
            return new double[] { v[0], v[1], v[2] };
        }
    }
}
