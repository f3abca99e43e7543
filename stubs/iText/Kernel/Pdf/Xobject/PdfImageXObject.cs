// Stand-in for iText 7's PdfImageXObject (iText.Kernel.Pdf.Xobject): a PNG or JPEG image made an XObject by PDFsharp.
using System.IO;
using iText.IO.Image;
using PdfSharp.Drawing;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject : PdfXObject
    {
        public PdfImageXObject(ImageData image) : base(ToStream(image)) { }

        /// <summary>Pixels across.</summary>
        public float GetWidth() => GetPdfObject().GetAsInt(new PdfName("Width")) ?? 0;

        public float GetHeight() => GetPdfObject().GetAsInt(new PdfName("Height")) ?? 0;

        private static PdfStream ToStream(ImageData image)
        {
            // PDFsharp builds the image (and its alpha as /SMask) in a scratch document; the
            // copies are free objects that become indirect in whichever document uses them.
            var scratch = new Sharp.PdfDocument();
            using (XImage picture = XImage.FromStream(new MemoryStream(image.Bytes)))
            {
                return Copy(new Sharp.Advanced.PdfImage(scratch, picture));
            }
        }

        private static PdfStream Copy(Sharp.PdfDictionary source)
        {
            // PDFsharp's Flate data lacks its end, so it is stored decoded and compressed again on saving.
            bool flate = source.Elements.GetName("/Filter") == "/FlateDecode";
            var copy = new PdfStream(flate ? source.Stream.UnfilteredValue : source.Stream.Value);
            foreach (string key in source.Elements.Keys)
                if (!flate || key != "/Filter")
                    copy.Inner.Elements[key] = CopyItem(source.Elements[key]);
            return copy;
        }

        /// <summary>The scratch document's references, in arrays too (an indexed colour space's palette), become copies.</summary>
        private static Sharp.PdfItem CopyItem(Sharp.PdfItem item)
        {
            if (item is Sharp.Advanced.PdfReference r && r.Value is Sharp.PdfDictionary d && d.Stream != null) return Copy(d).Inner;
            if (!(item is Sharp.PdfArray array)) return item;
            var copy = new Sharp.PdfArray();
            foreach (Sharp.PdfItem element in array.Elements) copy.Elements.Add(CopyItem(element));
            return copy;
        }
    }
}
