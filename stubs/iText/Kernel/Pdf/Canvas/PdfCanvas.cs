// Stand-in for iText 7's PdfCanvas (iText.Kernel.Pdf.Canvas): writes content-stream operators.
using System.Globalization;
using System.Linq;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Pdf.Canvas
{
    public partial class PdfCanvas
    {
        private readonly PdfOutputStream _out;
        private readonly PdfResources _resources;
        private readonly PdfDocument _document;

        public PdfCanvas(PdfStream contentStream, PdfResources resources, PdfDocument document)
        {
            _out = contentStream.GetOutputStream();
            _resources = resources;
            _document = document;
        }

        /// <summary>Draws into the form's own content with its own resources.</summary>
        public PdfCanvas(PdfFormXObject form, PdfDocument document)
            : this(form.GetPdfObject(), form.GetResources(), document)
        {
        }

        public PdfCanvas SaveState() => Op("q");

        public PdfCanvas RestoreState() => Op("Q");

        public PdfCanvas ConcatMatrix(double a, double b, double c, double d, double e, double f) => Op("cm", a, b, c, d, e, f);

        /// <summary>Paints the XObject in the current user space, under the name the resources give it.</summary>
        public PdfCanvas AddXObject(PdfXObject xObject)
        {
            PdfName name = xObject is PdfFormXObject form ? _resources.AddForm(form)
                : _resources.AddResource(xObject.GetPdfObject(), PdfName.XObject, "Im");
            return Op(name + " Do");
        }

        /// <summary>Writes the operands in order, then the operator, on one line.</summary>
        internal PdfCanvas Op(string op, params double[] operands)
        {
            string line = string.Concat(operands.Select(v => Number(v) + " ")) + op + "\n";
            _out.WriteString(line);
            return this;
        }

        internal static string Number(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
