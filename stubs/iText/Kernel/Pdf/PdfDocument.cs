// Stand-in for iText 7's PdfReader, PdfWriter, PdfDocument, PdfPage and PdfResources, reading and saving through PDFsharp.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Annot;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public sealed class PdfReader
    {
        internal readonly Stream Source;
        internal bool CloseStream = true;

        public PdfReader(Stream stream) { Source = stream; }

        public PdfReader SetCloseStream(bool close) { CloseStream = close; return this; }
    }

    public sealed class PdfWriter
    {
        internal readonly Stream Target;
        internal bool CloseStream = true;

        public PdfWriter(Stream stream) { Target = stream; }

        public PdfWriter SetCloseStream(bool close) { CloseStream = close; return this; }
    }

    public sealed class PdfDocument
    {
        internal readonly Sharp.PdfDocument SharpDoc;
        private readonly PdfReader _reader;
        private readonly PdfWriter _writer;

        /// <summary>Reads the document for reading only; Close saves nothing.</summary>
        public PdfDocument(PdfReader reader) : this(reader, null) { }

        /// <summary>Reads the document for changes that Close writes to the writer's stream.</summary>
        public PdfDocument(PdfReader reader, PdfWriter writer)
        {
            _reader = reader;
            _writer = writer;
            var copy = new MemoryStream();
            reader.Source.CopyTo(copy);
            copy.Position = 0;
            SharpDoc = PdfSharp.Pdf.IO.PdfReader.Open(copy, writer == null ? PdfSharp.Pdf.IO.PdfDocumentOpenMode.ReadOnly : PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        }

        public int GetNumberOfPages() => SharpDoc.PageCount;

        /// <summary>1-based, as iText counts pages; a page holds nothing but its dictionary, whose wrapper is shared.</summary>
        public PdfPage GetPage(int pageNumber) => new PdfPage(this, SharpDoc.Pages[pageNumber - 1]);

        public void Close()
        {
            if (_writer != null)
            {
                PdfBridge.FlushAll();
                // Streams are written compressed, as iText writes them; metadata stays readable.
                foreach (Sharp.PdfDictionary d in SharpDoc.Internals.GetAllObjects().OfType<Sharp.PdfDictionary>())
                    if (d.Stream?.Length > 0 && !d.Elements.ContainsKey("/Filter") && d.Elements.GetName("/Type") != "/Metadata")
                    {
                        d.Stream.Value = Deflate(d.Stream.Value);
                        d.Elements.SetName("/Filter", "/FlateDecode");
                        d.Elements.SetInteger("/Length", d.Stream.Value.Length);
                    }
                SharpDoc.Save(_writer.Target, _writer.CloseStream);
            }
            if (_reader.CloseStream) _reader.Source.Dispose();
        }

        /// <summary>A whole zlib stream; PDFsharp's own encoder leaves out the last block and the checksum.</summary>
        private static byte[] Deflate(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var deflate = new System.IO.Compression.DeflateStream(z, System.IO.Compression.CompressionLevel.Optimal, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            z.Write(new[] { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a }, 0, 4);
            return z.ToArray();
        }
    }

    public sealed class PdfPage
    {
        private readonly PdfDocument _document;
        private readonly PdfDictionary _dict;

        internal PdfPage(PdfDocument document, Sharp.PdfPage page)
        {
            _document = document;
            _dict = (PdfDictionary)PdfBridge.Wrap(page);
        }

        public PdfDictionary GetPdfObject() => _dict;

        public PdfDocument GetDocument() => _document;

        public PdfPage Put(PdfName key, PdfObject value)
        {
            _dict.Put(key, value);
            return this;
        }

        /// <summary>
        /// Does nothing in this stub and returns the page; in iText it marks the page dictionary as
        /// modified, so that a save in append mode writes the page again.
        /// </summary>
        public PdfPage SetModified() => this;

        public PdfResources GetResources() => new PdfResources(_dict.GetOrPutDictionary(PdfName.Resources));

        /// <summary>The decoded content streams joined with a newline between them.</summary>
        public byte[] GetContentBytes()
        {
            var all = new MemoryStream();
            foreach (PdfStream s in ContentStreams())
            {
                if (all.Length > 0) all.WriteByte((byte)'\n');
                byte[] b = s.GetBytes();
                all.Write(b, 0, b.Length);
            }
            return all.ToArray();
        }

        public PdfStream NewContentStreamBefore() => NewContentStream(true);

        public PdfStream NewContentStreamAfter() => NewContentStream(false);

        /// <summary>The crop box, or the media box when there is none.</summary>
        public Rectangle GetCropBox() => (_dict.GetAsArray(PdfName.CropBox) ?? _dict.GetAsArray(PdfName.MediaBox)).ToRectangle();

        public int GetRotation() => (((_dict.GetAsInt(PdfName.Rotate) ?? 0) % 360) + 360) % 360;

        public PdfPage AddAnnotation(PdfAnnotation annotation)
        {
            PdfDictionary a = annotation.GetPdfObject();
            a.Put(PdfName.P, _dict);
            a.MakeIndirect(_document);
            PdfArray annots = _dict.GetAsArray(PdfName.Annots);
            if (annots == null)
            {
                annots = new PdfArray();
                _dict.Put(PdfName.Annots, annots);
            }
            annots.Add(a);
            return this;
        }

        private List<PdfStream> ContentStreams()
        {
            PdfObject contents = _dict.Get(PdfName.Contents);
            if (contents is PdfStream single) return new List<PdfStream> { single };
            return (contents as PdfArray)?.OfType<PdfStream>().ToList() ?? new List<PdfStream>();
        }

        private PdfStream NewContentStream(bool before)
        {
            var stream = new PdfStream();
            stream.MakeIndirect(_document);
            var list = new PdfArray();
            if (before) list.Add(stream);
            foreach (PdfStream s in ContentStreams()) list.Add(s);
            if (!before) list.Add(stream);
            _dict.Put(PdfName.Contents, list);
            return stream;
        }
    }

    /// <summary>A resource dictionary; resources added get the first free name with their kind's prefix.</summary>
    public class PdfResources
    {
        private readonly PdfDictionary _dict;

        public PdfResources(PdfDictionary dict) { _dict = dict; }

        /// <summary>The sub-dictionary of one kind, such as /Font or /XObject.</summary>
        public PdfDictionary GetResource(PdfName kind) => _dict.GetAsDictionary(kind);

        public PdfName AddForm(Xobject.PdfFormXObject form) => AddResource(form.GetPdfObject(), PdfName.XObject, "Fm");

        /// <summary>The name the object already has in this kind, or a new one.</summary>
        internal PdfName AddResource(PdfObject value, PdfName kind, string prefix)
        {
            PdfDictionary group = _dict.GetOrPutDictionary(kind);
            foreach (PdfName key in group.KeySet())
                if (ReferenceEquals(group.Get(key), value)) return key;
            int n = 1;
            while (group.ContainsKey(new PdfName(prefix + n))) n++;
            var name = new PdfName(prefix + n);
            group.Put(name, value);
            return name;
        }
    }
}
