// Stand-in for iText 7's PDF object model (iText.Kernel.Pdf), kept over PDFsharp's objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    /// <summary>
    /// Wraps PDFsharp items in iText-shaped objects. Dictionaries and arrays hold the PDFsharp
    /// object itself, so writes go straight to it, while names, numbers and strings are rebuilt as
    /// new wrappers on every read. PdfBridge keeps one wrapper per PDFsharp dictionary or array and
    /// follows references when reading. When a value is put into a container that belongs to a
    /// document, PdfBridge gives that value and everything it holds to the document, making streams
    /// indirect. A stream written through its output stream stays marked as pending until Flush
    /// copies the collected bytes in.
    /// </summary>
    public abstract class PdfObject
    {
        internal abstract Sharp.PdfItem ToSharp();

        /// <summary>Adds the object to the document's cross-reference table, with the streams it holds directly.</summary>
        public PdfObject MakeIndirect(PdfDocument document)
        {
            PdfBridge.Attach(document.SharpDoc, (Sharp.PdfObject)ToSharp(), true);
            return this;
        }

        public bool IsIndirect() => (ToSharp() as Sharp.PdfObject)?.Reference != null;
    }

    public sealed class PdfName : PdfObject
    {
        public static readonly PdfName Annots = new PdfName("Annots"), AP = new PdfName("AP"), BaseFont = new PdfName("BaseFont"),
            BBox = new PdfName("BBox"), Contents = new PdfName("Contents"), CropBox = new PdfName("CropBox"),
            DescendantFonts = new PdfName("DescendantFonts"), Differences = new PdfName("Differences"), DW = new PdfName("DW"),
            Encoding = new PdfName("Encoding"), ExtGState = new PdfName("ExtGState"), F = new PdfName("F"),
            FirstChar = new PdfName("FirstChar"), Font = new PdfName("Font"), FontDescriptor = new PdfName("FontDescriptor"),
            Form = new PdfName("Form"), Matrix = new PdfName("Matrix"), MediaBox = new PdfName("MediaBox"), N = new PdfName("N"),
            NM = new PdfName("NM"), P = new PdfName("P"), Rect = new PdfName("Rect"), Resources = new PdfName("Resources"),
            Rotate = new PdfName("Rotate"), Subtype = new PdfName("Subtype"), ToUnicode = new PdfName("ToUnicode"),
            Type = new PdfName("Type"), W = new PdfName("W"), Widths = new PdfName("Widths"), XObject = new PdfName("XObject");

        private readonly string _value;

        public PdfName(string value) { _value = value; }

        public string GetValue() => _value;

        public override bool Equals(object obj) => obj is PdfName n && n._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public override string ToString() => "/" + _value;

        internal override Sharp.PdfItem ToSharp() => new Sharp.PdfName("/" + _value);
    }

    public sealed class PdfNumber : PdfObject
    {
        private readonly double _value;
        private readonly bool _isInt;

        public PdfNumber(double value) { _value = value; }

        public PdfNumber(int value) { _value = value; _isInt = true; }

        public double GetValue() => _value;

        public float FloatValue() => (float)_value;

        public int IntValue() => (int)_value;

        internal override Sharp.PdfItem ToSharp() => _isInt ? new Sharp.PdfInteger((int)_value) : (Sharp.PdfItem)new Sharp.PdfReal(_value);
    }

    public sealed class PdfBoolean : PdfObject
    {
        private readonly bool _value;

        public PdfBoolean(bool value) { _value = value; }

        internal override Sharp.PdfItem ToSharp() => new Sharp.PdfBoolean(_value);
    }

    public sealed class PdfNull : PdfObject
    {
        public static readonly PdfNull PDF_NULL = new PdfNull();

        internal override Sharp.PdfItem ToSharp() => Sharp.PdfNull.Value;
    }

    /// <summary>An operator or other bare keyword of a content stream.</summary>
    public sealed class PdfLiteral : PdfObject
    {
        private readonly string _value;

        public PdfLiteral(string value) { _value = value; }

        public override string ToString() => _value;

        internal override Sharp.PdfItem ToSharp() => new Sharp.PdfLiteral(_value);
    }

    /// <summary>A string as its bytes; as text it is UTF-16BE after a byte order mark, else one char a byte.</summary>
    public sealed class PdfString : PdfObject
    {
        private readonly byte[] _bytes;

        public PdfString(byte[] bytes) { _bytes = bytes; }

        public PdfString(string value) : this(value, null) { }

        /// <summary>"UnicodeBig" writes UTF-16BE with a byte order mark, as does a text beyond Latin-1.</summary>
        public PdfString(string value, string encoding)
        {
            _bytes = encoding == "UnicodeBig" || value.Any(c => c > 0xFF)
                ? new byte[] { 0xFE, 0xFF }.Concat(System.Text.Encoding.BigEndianUnicode.GetBytes(value)).ToArray()
                : value.Select(c => (byte)c).ToArray();
        }

        public byte[] GetValueBytes() => _bytes;

        /// <summary>
        /// Bytes without a byte order mark map straight to chars 0 to 255 here, unlike iText, which
        /// decodes them with PDFDocEncoding, so bytes such as 0x80 to 0x9F come out differently.
        /// </summary>
        public string ToUnicodeString() => _bytes.Length >= 2 && _bytes[0] == 0xFE && _bytes[1] == 0xFF
            ? System.Text.Encoding.BigEndianUnicode.GetString(_bytes, 2, _bytes.Length - 2)
            : new string(_bytes.Select(b => (char)b).ToArray());

        internal override Sharp.PdfItem ToSharp() =>
            new Sharp.PdfString(new string(_bytes.Select(b => (char)b).ToArray()), Sharp.PdfStringEncoding.RawEncoding);
    }

    public class PdfArray : PdfObject, IEnumerable<PdfObject>
    {
        internal readonly Sharp.PdfArray Inner;

        internal PdfArray(Sharp.PdfArray inner) { Inner = inner; PdfBridge.Remember(inner, this); }

        public PdfArray() : this(new Sharp.PdfArray()) { }

        public PdfArray(IEnumerable<double> values) : this(values.Select(v => (PdfObject)new PdfNumber(v))) { }

        public PdfArray(IEnumerable<PdfObject> values) : this()
        {
            foreach (PdfObject v in values) Add(v);
        }

        /// <summary>[left bottom right top].</summary>
        internal PdfArray(Geom.Rectangle r) : this(new double[] { r.GetX(), r.GetY(), r.GetX() + r.GetWidth(), r.GetY() + r.GetHeight() }) { }

        public int Size() => Inner.Elements.Count;

        /// <summary>The element with indirect references followed.</summary>
        public PdfObject Get(int index) => PdfBridge.Wrap(Inner.Elements[index]);

        public void Add(PdfObject value) => Inner.Elements.Add(PdfBridge.ToItem(value, Inner));

        public PdfDictionary GetAsDictionary(int index) => Get(index) as PdfDictionary;

        public PdfNumber GetAsNumber(int index) => Get(index) as PdfNumber;

        /// <summary>
        /// An element that is not a number reads as 0 here, where iText throws a PdfException.
        /// </summary>
        public float[] ToFloatArray() => this.Select(o => (o as PdfNumber)?.FloatValue() ?? 0f).ToArray();

        public Geom.Rectangle ToRectangle()
        {
            float[] v = ToFloatArray();
            float left = Math.Min(v[0], v[2]), bottom = Math.Min(v[1], v[3]);
            return new Geom.Rectangle(left, bottom, Math.Max(v[0], v[2]) - left, Math.Max(v[1], v[3]) - bottom);
        }

        public IEnumerator<PdfObject> GetEnumerator() => Enumerable.Range(0, Size()).Select(Get).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override Sharp.PdfItem ToSharp() => Inner;
    }

    public class PdfDictionary : PdfObject
    {
        internal readonly Sharp.PdfDictionary Inner;

        internal PdfDictionary(Sharp.PdfDictionary inner) { Inner = inner; PdfBridge.Remember(inner, this); }

        public PdfDictionary() : this(new Sharp.PdfDictionary()) { }

        public bool ContainsKey(PdfName key) => Inner.Elements.ContainsKey(key.ToString());

        /// <summary>The value with indirect references followed; null when absent.</summary>
        public PdfObject Get(PdfName key) => Inner.Elements.TryGetValue(key.ToString(), out Sharp.PdfItem item) ? PdfBridge.Wrap(item) : null;

        public PdfDictionary Put(PdfName key, PdfObject value)
        {
            Inner.Elements[key.ToString()] = PdfBridge.ToItem(value, Inner);
            return this;
        }

        /// <summary>
        /// Returns a snapshot list of the keys, so later puts do not show in it, unlike iText,
        /// whose key set is a live view of the dictionary.
        /// </summary>
        public ICollection<PdfName> KeySet() => Inner.Elements.Keys.Select(k => new PdfName(k.Substring(1))).ToList();

        public PdfDictionary GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

        public PdfArray GetAsArray(PdfName key) => Get(key) as PdfArray;

        public PdfStream GetAsStream(PdfName key) => Get(key) as PdfStream;

        public PdfNumber GetAsNumber(PdfName key) => Get(key) as PdfNumber;

        public PdfName GetAsName(PdfName key) => Get(key) as PdfName;

        public PdfString GetAsString(PdfName key) => Get(key) as PdfString;

        public int? GetAsInt(PdfName key) => GetAsNumber(key)?.IntValue();

        /// <summary>The dictionary under the key, put there empty when absent.</summary>
        internal PdfDictionary GetOrPutDictionary(PdfName key)
        {
            if (!(Get(key) is PdfDictionary d)) Put(key, d = new PdfDictionary());
            return d;
        }

        internal override Sharp.PdfItem ToSharp() => Inner;
    }

    /// <summary>A stream: its dictionary and its bytes; bytes written to it are stored unfiltered.</summary>
    public class PdfStream : PdfDictionary
    {
        private PdfOutputStream _output;

        internal PdfStream(Sharp.PdfDictionary inner) : base(inner) { }

        public PdfStream(byte[] bytes = null) : base(new Sharp.PdfDictionary()) => Inner.CreateStream(bytes ?? new byte[0]);

        /// <summary>The decoded bytes; image filters such as DCTDecode are left encoded.</summary>
        public byte[] GetBytes()
        {
            Flush();
            return Inner.Stream?.UnfilteredValue ?? new byte[0];
        }

        public void SetData(byte[] bytes)
        {
            Inner.Elements.Remove("/Filter");
            Inner.Elements.Remove("/DecodeParms");
            if (Inner.Stream == null) Inner.CreateStream(bytes);
            else Inner.Stream.Value = bytes;
            Inner.Elements.SetInteger("/Length", bytes.Length);
        }

        /// <summary>Appends to the decoded bytes; they reach PDFsharp's stream when read or when the document is saved.</summary>
        public PdfOutputStream GetOutputStream()
        {
            if (_output == null)
            {
                byte[] old = GetBytes();
                _output = new PdfOutputStream(this);
                _output.Write(old, 0, old.Length);
            }
            return _output;
        }

        internal void Flush()
        {
            if (_output == null || !PdfBridge.Pending(this, false)) return;
            SetData(_output.ToArray());
        }
    }

    /// <summary>Collects the bytes written to a stream's content.</summary>
    public sealed class PdfOutputStream : System.IO.MemoryStream
    {
        private readonly PdfStream _owner;

        internal PdfOutputStream(PdfStream owner) { _owner = owner; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            PdfBridge.Pending(_owner, true);
        }

        public PdfOutputStream WriteString(string text)
        {
            byte[] bytes = text.Select(c => (byte)c).ToArray();
            Write(bytes, 0, bytes.Length);
            return this;
        }
    }

    /// <summary>Converts between these objects and PDFsharp's, keeping one wrapper per PDFsharp object.</summary>
    internal static class PdfBridge
    {
        private static readonly ConditionalWeakTable<Sharp.PdfItem, PdfObject> Wrappers = new ConditionalWeakTable<Sharp.PdfItem, PdfObject>();
        // PDFsharp only knows the document of indirect objects; direct ones given to a document are noted here.
        private static readonly ConditionalWeakTable<Sharp.PdfObject, Sharp.PdfDocument> Owners = new ConditionalWeakTable<Sharp.PdfObject, Sharp.PdfDocument>();
        private static readonly HashSet<PdfStream> Unflushed = new HashSet<PdfStream>();

        internal static void Remember(Sharp.PdfItem item, PdfObject wrapper)
        {
            Wrappers.Remove(item);
            Wrappers.Add(item, wrapper);
        }

        /// <summary>Marks a stream as written to, or clears the mark and tells whether it was set.</summary>
        internal static bool Pending(PdfStream stream, bool pending)
        {
            lock (Unflushed) return pending ? Unflushed.Add(stream) : Unflushed.Remove(stream);
        }

        /// <summary>Stores the bytes written to streams into PDFsharp's objects, before a save.</summary>
        internal static void FlushAll()
        {
            PdfStream[] all;
            lock (Unflushed) all = Unflushed.ToArray();
            foreach (PdfStream s in all) s.Flush();
        }

        internal static PdfObject Wrap(Sharp.PdfItem item)
        {
            if (item is Sharp.Advanced.PdfReference reference) item = reference.Value;
            switch (item)
            {
                case null: return null;
                case Sharp.PdfName n: return new PdfName(n.Value.Substring(1));
                case Sharp.PdfString s: return new PdfString(StringBytes(s.Value, s.Encoding));
                case Sharp.PdfInteger i: return new PdfNumber(i.Value);
                case Sharp.PdfIntegerObject i: return new PdfNumber(i.Value);
                case Sharp.PdfReal r: return new PdfNumber(r.Value);
                case Sharp.PdfBoolean b: return new PdfBoolean(b.Value);
                case Sharp.PdfLiteral l: return new PdfLiteral(l.Value);
                case Sharp.PdfRectangle r: return new PdfArray(new[] { r.X1, r.Y1, r.X2, r.Y2 });
                case Sharp.PdfDictionary d: return Wrappers.TryGetValue(d, out PdfObject w) ? w : d.Stream != null ? new PdfStream(d) : new PdfDictionary(d);
                case Sharp.PdfArray a: return Wrappers.TryGetValue(a, out PdfObject aw) ? aw : new PdfArray(a);
                default: return PdfNull.PDF_NULL;
            }
        }

        /// <summary>What the container holds for the value: its reference when it is indirect, else the value itself.</summary>
        internal static Sharp.PdfItem ToItem(PdfObject value, Sharp.PdfObject container)
        {
            Sharp.PdfItem item = value?.ToSharp() ?? Sharp.PdfNull.Value;
            if (!(item is Sharp.PdfObject own)) return item;
            Sharp.PdfDocument doc = container.Owner ?? (Owners.TryGetValue(container, out Sharp.PdfDocument d) ? d : null);
            if (doc != null) Attach(doc, own, false);
            return (Sharp.PdfItem)own.Reference ?? own;
        }

        /// <summary>
        /// Gives an object and what it holds directly to the document; streams (and the object itself when asked) become
        /// indirect, as a stream can only be written as an indirect object.
        /// </summary>
        internal static void Attach(Sharp.PdfDocument doc, Sharp.PdfObject obj, bool indirect)
        {
            if ((indirect || obj is Sharp.PdfDictionary { Stream: not null }) && obj.Reference == null) doc.Internals.AddObject(obj);
            else if (obj.Reference != null || obj.Owner != null || Owners.TryGetValue(obj, out _)) return;
            if (obj.Owner == null && !Owners.TryGetValue(obj, out _)) Owners.Add(obj, doc);
            if (obj is Sharp.PdfDictionary dict)
                foreach (string key in dict.Elements.Keys.ToList()) dict.Elements[key] = Held(doc, dict.Elements[key]);
            else if (obj is Sharp.PdfArray array)
                for (int i = 0; i < array.Elements.Count; i++) array.Elements[i] = Held(doc, array.Elements[i]);
        }

        private static Sharp.PdfItem Held(Sharp.PdfDocument doc, Sharp.PdfItem item)
        {
            if (!(item is Sharp.PdfObject child)) return item;
            Attach(doc, child, false);
            return (Sharp.PdfItem)child.Reference ?? child;
        }

        private static byte[] StringBytes(string value, Sharp.PdfStringEncoding encoding) =>
            encoding == Sharp.PdfStringEncoding.Unicode
                ? new byte[] { 0xFE, 0xFF }.Concat(System.Text.Encoding.BigEndianUnicode.GetBytes(value)).ToArray()
                : value.Select(c => (byte)c).ToArray();
    }
}
