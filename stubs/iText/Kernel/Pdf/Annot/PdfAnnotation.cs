// Stand-in for iText 7's annotations (iText.Kernel.Pdf.Annot): PdfAnnotation and PdfStampAnnotation.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf.Annot
{
    public class PdfAnnotation
    {
        public const int PRINT = 4;

        private readonly PdfDictionary _dict;

        internal PdfAnnotation(PdfDictionary dict) { _dict = dict; }

        protected PdfAnnotation(Rectangle rect, string subtype)
        {
            _dict = new PdfDictionary();
            _dict.Put(PdfName.Type, new PdfName("Annot"));
            _dict.Put(PdfName.Subtype, new PdfName(subtype));
            _dict.Put(PdfName.Rect, new PdfArray(new[] { rect.GetLeft(), rect.GetBottom(), rect.GetRight(), rect.GetTop() }));
        }

        public PdfDictionary GetPdfObject() => _dict;

        public PdfName GetSubtype() => _dict.GetAsName(PdfName.Subtype);

        /// <summary>The annotation name, /NM.</summary>
        public PdfString GetName() => _dict.GetAsString(PdfName.NM);

        public PdfAnnotation SetName(PdfString name)
        {
            _dict.Put(PdfName.NM, name);
            return this;
        }

        /// <summary>Adds the flag to /F.</summary>
        public PdfAnnotation SetFlag(int flag)
        {
            _dict.Put(PdfName.F, new PdfNumber((_dict.GetAsInt(PdfName.F) ?? 0) | flag));
            return this;
        }

        public PdfAnnotation SetNormalAppearance(PdfDictionary appearance)
        {
            PdfDictionary ap = _dict.GetAsDictionary(PdfName.AP);
            if (ap == null)
            {
                ap = new PdfDictionary();
                _dict.Put(PdfName.AP, ap);
            }
            ap.Put(PdfName.N, appearance);
            return this;
        }
    }

    public class PdfStampAnnotation : PdfAnnotation
    {
        public PdfStampAnnotation(Rectangle rect) : base(rect, "Stamp") { }
    }
}
