// Stand-in for iText 7's extended graphics state (iText.Kernel.Pdf.Extgstate): the opacities.
namespace iText.Kernel.Pdf.Extgstate
{
    public class PdfExtGState
    {
        private readonly PdfDictionary _dict = new PdfDictionary();

        public PdfExtGState() { _dict.Put(PdfName.Type, new PdfName("ExtGState")); }

        public PdfDictionary GetPdfObject() => _dict;

        /// <summary>/ca, the opacity of fills and text.</summary>
        public PdfExtGState SetFillOpacity(float opacity)
        {
            _dict.Put(new PdfName("ca"), new PdfNumber(opacity));
            return this;
        }

        /// <summary>/CA, the opacity of strokes.</summary>
        public PdfExtGState SetStrokeOpacity(float opacity)
        {
            _dict.Put(new PdfName("CA"), new PdfNumber(opacity));
            return this;
        }
    }
}
