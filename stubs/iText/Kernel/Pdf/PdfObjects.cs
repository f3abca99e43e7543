// Stand-in for iText 7's PDF object model (iText.Kernel.Pdf), kept over PDFsharp's objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public abstract class PdfObject
    {
        /// <summary>The PDFsharp object this one shows, for dictionaries, arrays and streams.</summary>
        internal virtual Sharp.PdfItem ToSharp() => throw new NotSupportedException();

        public PdfIndirectReference GetIndirectReference()
        {
            return ToSharpObject()?.Reference is Sharp.Advanced.PdfReference r ? new PdfIndirectReference(r) : null;
        }

        public bool IsIndirect() => GetIndirectReference() != null;

        /// <summary>Adds the object to the document's cross-reference table, with the streams it holds directly.</summary>
        public PdfObject MakeIndirect(PdfDocument document)
        {
            Sharp.PdfObject own = ToSharpObject() ?? throw new InvalidOperationException("Only dictionaries, arrays and streams can be indirect.");
            PdfBridge.Attach(document.SharpDoc, own, true);
            return this;
        }

        public PdfObject SetModified() => this;

        internal Sharp.PdfObject ToSharpObject() => (this as PdfDictionary)?.Inner ?? (Sharp.PdfObject)(this as PdfArray)?.Inner;
    }

    public sealed class PdfIndirectReference
    {
        internal readonly Sharp.Advanced.PdfReference Sharp;

        internal PdfIndirectReference(Sharp.Advanced.PdfReference reference) { Sharp = reference; }

        public int GetObjNumber() => Sharp.ObjectNumber;

        public PdfObject GetRefersTo() => PdfBridge.Wrap(Sharp.Value);

        public override bool Equals(object obj) => obj is PdfIndirectReference r && ReferenceEquals(r.Sharp.Value, Sharp.Value);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(Sharp.Value);
    }

    public sealed class PdfName : PdfObject, IComparable<PdfName>
    {
        public static readonly PdfName Annots = new PdfName("Annots"), AP = new PdfName("AP"), BaseFont = new PdfName("BaseFont"),
            BBox = new PdfName("BBox"), Contents = new PdfName("Contents"), CropBox = new PdfName("CropBox"),
            DescendantFonts = new PdfName("DescendantFonts"), Differences = new PdfName("Differences"), DW = new PdfName("DW"),
            Encoding = new PdfName("Encoding"), ExtGState = new PdfName("ExtGState"), F = new PdfName("F"), Filter = new PdfName("Filter"),
            FirstChar = new PdfName("FirstChar"), Font = new PdfName("Font"), FontDescriptor = new PdfName("FontDescriptor"),
            Form = new PdfName("Form"), Image = new PdfName("Image"), Length = new PdfName("Length"), Matrix = new PdfName("Matrix"),
            MediaBox = new PdfName("MediaBox"), N = new PdfName("N"), NM = new PdfName("NM"), P = new PdfName("P"),
            Rect = new PdfName("Rect"), Resources = new PdfName("Resources"), Rotate = new PdfName("Rotate"),
            Subtype = new PdfName("Subtype"), ToUnicode = new PdfName("ToUnicode"), Type = new PdfName("Type"), W = new PdfName("W"),
            Widths = new PdfName("Widths"), XObject = new PdfName("XObject");

        private readonly string _value;

        public PdfName(string value) { _value = value; }

        public string GetValue() => _value;

        public override bool Equals(object obj) => obj is PdfName n && n._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public int CompareTo(PdfName other) => string.CompareOrdinal(_value, other._value);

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

        public double DoubleValue() => _value;

        public float FloatValue() => (float)_value;

        public int IntValue() => (int)_value;

        public override string ToString() =>
            _isInt ? ((long)_value).ToString(CultureInfo.InvariantCulture) : _value.ToString("0.######", CultureInfo.InvariantCulture);

        internal override Sharp.PdfItem ToSharp() => _isInt ? new Sharp.PdfInteger((int)_value) : (Sharp.PdfItem)new Sharp.PdfReal(_value);
    }

    public sealed class PdfBoolean : PdfObject
    {
        private readonly bool _value;

        public PdfBoolean(bool value) { _value = value; }

        public bool GetValue() => _value;

        public override string ToString() => _value ? "true" : "false";

        internal override Sharp.PdfItem ToSharp() => new Sharp.PdfBoolean(_value);
    }

    public sealed class PdfNull : PdfObject
    {
        public static readonly PdfNull PDF_NULL = new PdfNull();

        public override string ToString() => "null";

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

    /// <summary>A string as its bytes; text strings are decoded from UTF-16BE with a byte order mark or PDFDocEncoding.</summary>
    public sealed class PdfString : PdfObject
    {
        private readonly byte[] _bytes;
        private bool _hex;

        public PdfString(byte[] bytes) { _bytes = bytes; }

        public PdfString(string value) : this(value, null) { }

        /// <summary>"UnicodeBig" writes UTF-16BE with a byte order mark; otherwise each char is one byte.</summary>
        public PdfString(string value, string encoding)
        {
            bool unicode = encoding == "UnicodeBig" || (encoding == null && value.Any(c => c > 0xFF));
            _bytes = unicode ? new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(value)).ToArray()
                             : value.Select(c => (byte)c).ToArray();
        }

        public byte[] GetValueBytes() => _bytes;

        public string GetValue() => ToUnicodeString();

        public bool IsHexWriting() => _hex;

        public PdfString SetHexWriting(bool hex) { _hex = hex; return this; }

        public string ToUnicodeString()
        {
            if (_bytes.Length >= 2 && _bytes[0] == 0xFE && _bytes[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(_bytes, 2, _bytes.Length - 2);
            // Bytes below 0x80 and the Latin-1 range agree with PDFDocEncoding for the names this project writes.
            return new string(_bytes.Select(b => (char)b).ToArray());
        }

        public override string ToString() => ToUnicodeString();

        internal override Sharp.PdfItem ToSharp() =>
            new Sharp.PdfString(new string(_bytes.Select(b => (char)b).ToArray()), Sharp.PdfStringEncoding.RawEncoding);
    }

    public class PdfArray : PdfObject, IEnumerable<PdfObject>
    {
        internal readonly Sharp.PdfArray Inner;

        internal PdfArray(Sharp.PdfArray inner) { Inner = inner; PdfBridge.Remember(inner, this); }

        public PdfArray() : this(new Sharp.PdfArray()) { }

        public PdfArray(IEnumerable<double> values) : this()
        {
            foreach (double v in values) Add(new PdfNumber(v));
        }

        public PdfArray(IEnumerable<float> values) : this(values.Select(v => (double)v)) { }

        public PdfArray(IEnumerable<PdfObject> values) : this()
        {
            foreach (PdfObject v in values) Add(v);
        }

        public int Size() => Inner.Elements.Count;

        public bool IsEmpty() => Size() == 0;

        /// <summary>The element with indirect references followed.</summary>
        public PdfObject Get(int index) => PdfBridge.Wrap(Inner.Elements[index]);

        public void Add(PdfObject value) => Inner.Elements.Add(PdfBridge.ToItem(value, Inner.Owner));

        public void Add(int index, PdfObject value) => Inner.Elements.Insert(index, PdfBridge.ToItem(value, Inner.Owner));

        public PdfObject Set(int index, PdfObject value)
        {
            Inner.Elements[index] = PdfBridge.ToItem(value, Inner.Owner);
            return value;
        }

        public void Remove(int index) => Inner.Elements.RemoveAt(index);

        public PdfDictionary GetAsDictionary(int index) => Get(index) as PdfDictionary;

        public PdfArray GetAsArray(int index) => Get(index) as PdfArray;

        public PdfStream GetAsStream(int index) => Get(index) as PdfStream;

        public PdfNumber GetAsNumber(int index) => Get(index) as PdfNumber;

        public PdfName GetAsName(int index) => Get(index) as PdfName;

        public PdfString GetAsString(int index) => Get(index) as PdfString;

        public float[] ToFloatArray() => this.Select(o => (o as PdfNumber)?.FloatValue() ?? 0f).ToArray();

        public iText.Kernel.Geom.Rectangle ToRectangle()
        {
            float[] v = ToFloatArray();
            float llx = Math.Min(v[0], v[2]), lly = Math.Min(v[1], v[3]);
            return new iText.Kernel.Geom.Rectangle(llx, lly, Math.Max(v[0], v[2]) - llx, Math.Max(v[1], v[3]) - lly);
        }

        public IEnumerator<PdfObject> GetEnumerator()
        {
            for (int i = 0; i < Size(); i++) yield return Get(i);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override Sharp.PdfItem ToSharp() => Inner;
    }

    public class PdfDictionary : PdfObject
    {
        internal readonly Sharp.PdfDictionary Inner;

        internal PdfDictionary(Sharp.PdfDictionary inner) { Inner = inner; PdfBridge.Remember(inner, this); }

        public PdfDictionary() : this(new Sharp.PdfDictionary()) { }

        public int Size() => Inner.Elements.Count;

        public bool ContainsKey(PdfName key) => Inner.Elements.ContainsKey("/" + key.GetValue());

        /// <summary>The value with indirect references followed; null when absent.</summary>
        public PdfObject Get(PdfName key) =>
            Inner.Elements.TryGetValue("/" + key.GetValue(), out Sharp.PdfItem item) ? PdfBridge.Wrap(item) : null;

        public PdfDictionary Put(PdfName key, PdfObject value)
        {
            Inner.Elements["/" + key.GetValue()] = PdfBridge.ToItem(value, Inner.Owner);
            return this;
        }

        public PdfObject Remove(PdfName key)
        {
            PdfObject old = Get(key);
            Inner.Elements.Remove("/" + key.GetValue());
            return old;
        }

        public ICollection<PdfName> KeySet() => Inner.Elements.Keys.Select(k => new PdfName(k.TrimStart('/'))).ToList();

        public PdfDictionary GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

        public PdfArray GetAsArray(PdfName key) => Get(key) as PdfArray;

        public PdfStream GetAsStream(PdfName key) => Get(key) as PdfStream;

        public PdfNumber GetAsNumber(PdfName key) => Get(key) as PdfNumber;

        public PdfName GetAsName(PdfName key) => Get(key) as PdfName;

        public PdfString GetAsString(PdfName key) => Get(key) as PdfString;

        public PdfBoolean GetAsBool(PdfName key) => Get(key) as PdfBoolean;

        public float? GetAsFloat(PdfName key) => GetAsNumber(key)?.FloatValue();

        public int? GetAsInt(PdfName key) => GetAsNumber(key)?.IntValue();

        internal override Sharp.PdfItem ToSharp() => Inner;
    }

    /// <summary>A stream: its dictionary and its bytes, written uncompressed unless they came filtered.</summary>
    public class PdfStream : PdfDictionary
    {
        private PdfOutputStream _output;

        internal PdfStream(Sharp.PdfDictionary inner) : base(inner) { }

        public PdfStream() : this(new byte[0]) { }

        public PdfStream(byte[] bytes) : base(new Sharp.PdfDictionary())
        {
            Inner.CreateStream(bytes);
        }

        /// <summary>The decoded bytes.</summary>
        public byte[] GetBytes()
        {
            Flush();
            Sharp.PdfDictionary.PdfStream s = Inner.Stream;
            if (s == null) return new byte[0];
            // Image filters such as DCTDecode stay encoded, as a decoder of them is not needed here.
            return s.UnfilteredValue;
        }

        public void SetData(byte[] bytes)
        {
            _output = null;
            Inner.Elements.Remove("/Filter");
            Inner.Elements.Remove("/DecodeParms");
            if (Inner.Stream == null) Inner.CreateStream(bytes);
            else Inner.Stream.Value = bytes;
            Inner.Elements.SetInteger("/Length", bytes.Length);
        }

        /// <summary>Appends to the decoded bytes; what is written reaches the file when the document closes.</summary>
        public PdfOutputStream GetOutputStream()
        {
            if (_output == null)
            {
                _output = new PdfOutputStream(this);
                _output.Write(GetBytes());
                PdfBridge.Pending(this, true);
            }
            return _output;
        }

        internal void Flush()
        {
            if (_output == null) return;
            PdfOutputStream o = _output;
            SetData(o.ToArray());
            _output = o;
            PdfBridge.Pending(this, false);
        }
    }

    /// <summary>Collects the bytes written to a stream's content.</summary>
    public sealed class PdfOutputStream : System.IO.MemoryStream
    {
        private readonly PdfStream _owner;

        internal PdfOutputStream(PdfStream owner) { _owner = owner; }

        public void Write(byte[] bytes) => Write(bytes, 0, bytes.Length);

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            PdfBridge.Pending(_owner, true);
        }

        public PdfOutputStream WriteString(string text)
        {
            Write(Encoding.GetEncoding("ISO-8859-1").GetBytes(text));
            return this;
        }
    }

    /// <summary>Converts between these objects and PDFsharp's, keeping one wrapper per PDFsharp object.</summary>
    internal static class PdfBridge
    {
        private static readonly ConditionalWeakTable<Sharp.PdfItem, PdfObject> Wrappers = new ConditionalWeakTable<Sharp.PdfItem, PdfObject>();
        private static readonly HashSet<PdfStream> Unflushed = new HashSet<PdfStream>();

        internal static void Remember(Sharp.PdfItem item, PdfObject wrapper)
        {
            Wrappers.Remove(item);
            Wrappers.Add(item, wrapper);
        }

        internal static void Pending(PdfStream stream, bool pending)
        {
            lock (Unflushed)
            {
                if (pending) Unflushed.Add(stream);
                else Unflushed.Remove(stream);
            }
        }

        /// <summary>Writes the bytes of every stream written to into PDFsharp's objects, before a save.</summary>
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
                case Sharp.PdfNull _: return PdfNull.PDF_NULL;
                case Sharp.PdfName n: return new PdfName(n.Value.Substring(1));
                case Sharp.PdfNameObject n: return new PdfName(n.Value.Substring(1));
                case Sharp.PdfString s: return new PdfString(StringBytes(s.Value, s.Encoding));
                case Sharp.PdfStringObject s: return new PdfString(StringBytes(s.Value, s.Encoding));
                case Sharp.PdfInteger i: return new PdfNumber(i.Value);
                case Sharp.PdfIntegerObject i: return new PdfNumber(i.Value);
                case Sharp.PdfLongInteger l: return new PdfNumber((double)l.Value);
                case Sharp.PdfReal r: return new PdfNumber(r.Value);
                case Sharp.PdfRealObject r: return new PdfNumber(r.Value);
                case Sharp.PdfBoolean b: return new PdfBoolean(b.Value);
                case Sharp.PdfBooleanObject b: return new PdfBoolean(b.Value);
                case Sharp.PdfLiteral l: return new PdfLiteral(l.Value);
                case Sharp.PdfRectangle r: return new PdfArray(new[] { r.X1, r.Y1, r.X2, r.Y2 });
            }
            if (Wrappers.TryGetValue(item, out PdfObject known)) return known;
            switch (item)
            {
                case Sharp.PdfDictionary d: return d.Stream != null ? new PdfStream(d) : new PdfDictionary(d);
                case Sharp.PdfArray a: return new PdfArray(a);
                default: return new PdfLiteral(item.ToString());
            }
        }

        /// <summary>What a container holds for the value: its reference when it is indirect, else the value itself.</summary>
        internal static Sharp.PdfItem ToItem(PdfObject value, Sharp.PdfDocument owner)
        {
            if (value == null) return Sharp.PdfNull.Value;
            Sharp.PdfItem item = value.ToSharp();
            if (item is Sharp.PdfObject own)
            {
                // A stream can only be written as an indirect object.
                if (owner != null) Attach(owner, own, false);
                if (own.Reference != null) return own.Reference;
            }
            return item;
        }

        /// <summary>
        /// Gives a new object and the objects it holds directly to the document, making streams (and the object
        /// itself when asked) indirect.
        /// </summary>
        internal static void Attach(Sharp.PdfDocument doc, Sharp.PdfObject obj, bool indirect)
        {
            if (obj.Reference != null) return;
            if (indirect || (obj is Sharp.PdfDictionary sd && sd.Stream != null))
            {
                doc.Internals.AddObject(obj);
                if (obj.Reference == null) return;
            }
            IEnumerable<Sharp.PdfItem> children = obj is Sharp.PdfDictionary d ? d.Elements.Values
                : obj is Sharp.PdfArray a ? a.Elements : Enumerable.Empty<Sharp.PdfItem>();
            List<(Sharp.PdfObject, Sharp.PdfObject)> replaced = new List<(Sharp.PdfObject, Sharp.PdfObject)>();
            foreach (Sharp.PdfItem child in children.ToList())
            {
                if (child is Sharp.PdfObject c && !(child is Sharp.Advanced.PdfReference) && c.Reference == null)
                {
                    Attach(doc, c, false);
                    if (c.Reference != null) replaced.Add((c, c));
                }
            }
            // Children that became indirect are held by reference from now on.
            foreach ((Sharp.PdfObject child, _) in replaced)
            {
                if (obj is Sharp.PdfDictionary dict)
                {
                    foreach (string key in dict.Elements.Keys.ToList())
                        if (ReferenceEquals(dict.Elements[key], child)) dict.Elements[key] = child.Reference;
                }
                else if (obj is Sharp.PdfArray arr)
                {
                    for (int i = 0; i < arr.Elements.Count; i++)
                        if (ReferenceEquals(arr.Elements[i], child)) arr.Elements[i] = child.Reference;
                }
            }
        }

        private static byte[] StringBytes(string value, Sharp.PdfStringEncoding encoding)
        {
            if (encoding == Sharp.PdfStringEncoding.Unicode)
                return new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(value)).ToArray();
            return value.Select(c => (byte)c).ToArray();
        }
    }
}
