// Stands in for iText's TrueType font program: reads the metrics a Type0 font needs and writes a glyph subset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace iText.IO.Font
{
    /// <summary>
    /// Parses a TrueType file held in memory and writes a subset of it. The constructor reads the
    /// table directory, then the head, hhea, maxp, hmtx, loca, post and OS/2 metrics, and maps code
    /// points to glyph ids from a format 12 cmap, or else a format 4 one. The glyph, advance and
    /// bounds lookups answer from those arrays. Subset gathers the asked glyphs, .notdef and every
    /// composite's parts, and copies their outlines four-byte aligned at unchanged ids, with empty
    /// entries between them. It then writes long loca offsets and reassembles the kept tables in
    /// tag order with fresh checksums.
    /// </summary>
    internal sealed class TrueTypeProgram
    {
        // Tables a PDF viewer draws glyphs with; layout tables are left out of the subset.
        private static readonly string[] KeptTables = { "OS/2", "cmap", "cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post", "prep" };

        private readonly byte[] _data;
        private readonly Dictionary<string, (int Offset, int Length)> _tables = new Dictionary<string, (int, int)>();
        private readonly Dictionary<int, int> _glyphs = new Dictionary<int, int>();
        private readonly int[] _advances;
        private readonly int[] _loca;

        public TrueTypeProgram(byte[] data)
        {
            _data = data;
            int count = U16(4);
            for (int i = 0; i < count; i++)
            {
                int record = 12 + 16 * i;
                _tables[Encoding.ASCII.GetString(data, record, 4)] = ((int)U32(record + 8), (int)U32(record + 12));
            }
            int head = Table("head"), hhea = Table("hhea");
            UnitsPerEm = U16(head + 18);
            BBox = new int[] { S16(head + 36), S16(head + 38), S16(head + 40), S16(head + 42) };
            Ascender = S16(hhea + 4);
            Descender = S16(hhea + 6);
            int glyphCount = U16(Table("maxp") + 4);
            _advances = new int[glyphCount];
            int metrics = U16(hhea + 34), hmtx = Table("hmtx");
            for (int g = 0; g < glyphCount; g++)
                _advances[g] = U16(hmtx + 4 * Math.Min(g, metrics - 1));
            _loca = new int[glyphCount + 1];
            bool longLoca = S16(head + 50) == 1;
            for (int g = 0; g <= glyphCount; g++)
                _loca[g] = longLoca ? (int)U32(Table("loca") + 4 * g) : 2 * U16(Table("loca") + 2 * g);
            int post = Table("post");
            ItalicAngle = (int)U32(post + 4) / 65536f;
            FixedPitch = U32(post + 12) != 0;
            int os2 = _tables.ContainsKey("OS/2") ? Table("OS/2") : -1;
            CapHeight = os2 >= 0 && U16(os2) >= 2 ? S16(os2 + 88) : Ascender;
            ReadCmap();
            PostScriptName = ReadPostScriptName();
        }

        public int UnitsPerEm { get; }
        public int Ascender { get; }
        public int Descender { get; }
        public int CapHeight { get; }
        public int[] BBox { get; }
        public float ItalicAngle { get; }
        public bool FixedPitch { get; }
        public string PostScriptName { get; }

        /// <summary>Glyph 0 (.notdef) for a character the face lacks.</summary>
        public int GetGlyph(int codePoint) => _glyphs.TryGetValue(codePoint, out int g) ? g : 0;

        public int GetAdvance(int glyph) => _advances[glyph];

        /// <summary>The glyph's lowest and highest point in font units; zeros for an empty glyph.</summary>
        public (int YMin, int YMax) GetYBounds(int glyph)
        {
            if (_loca[glyph] == _loca[glyph + 1]) { return (0, 0); }
            int at = Table("glyf") + _loca[glyph];
            return (S16(at + 4), S16(at + 8));
        }

        /// <summary>
        /// The font with only the given glyphs' outlines (and the parts of composite glyphs); glyph
        /// ids stay as they are, so an Identity CIDToGIDMap still holds.
        /// </summary>
        public byte[] Subset(IEnumerable<int> used)
        {
            var keep = new HashSet<int>();
            var pending = new Stack<int>(used.Append(0));
            while (pending.Count > 0)
            {
                int g = pending.Pop();
                if (g < 0 || g >= _advances.Length || !keep.Add(g)) { continue; }
                foreach (int part in Components(g)) { pending.Push(part); }
            }
            var glyf = new MemoryStream();
            var loca = new MemoryStream();
            int glyfAt = Table("glyf");
            for (int g = 0; g < _advances.Length; g++)
            {
                Write32(loca, (uint)glyf.Length);
                if (!keep.Contains(g)) { continue; }
                glyf.Write(_data, glyfAt + _loca[g], _loca[g + 1] - _loca[g]);
                while (glyf.Length % 4 != 0) { glyf.WriteByte(0); }
            }
            Write32(loca, (uint)glyf.Length);
            var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string tag in KeptTables.Where(_tables.ContainsKey))
            {
                (int offset, int length) = _tables[tag];
                tables[tag] = tag == "glyf" ? glyf.ToArray() : tag == "loca" ? loca.ToArray() : _data.Skip(offset).Take(length).ToArray();
            }
            byte[] head = tables["head"];
            // Long offsets in loca; the whole-file checksum adjustment is left at zero.
            head[50] = 0; head[51] = 1;
            head[8] = head[9] = head[10] = head[11] = 0;
            return Assemble(tables);
        }

        private static byte[] Assemble(SortedDictionary<string, byte[]> tables)
        {
            var o = new MemoryStream();
            int n = tables.Count, log = (int)Math.Floor(Math.Log(n, 2));
            Write32(o, 0x00010000);
            Write16(o, n); Write16(o, 16 << log); Write16(o, log); Write16(o, 16 * n - (16 << log));
            int offset = 12 + 16 * n;
            foreach (KeyValuePair<string, byte[]> t in tables)
            {
                o.Write(Encoding.ASCII.GetBytes(t.Key), 0, 4);
                Write32(o, Checksum(t.Value));
                Write32(o, (uint)offset);
                Write32(o, (uint)t.Value.Length);
                offset += (t.Value.Length + 3) & ~3;
            }
            foreach (byte[] t in tables.Values)
            {
                o.Write(t, 0, t.Length);
                while (o.Length % 4 != 0) { o.WriteByte(0); }
            }
            return o.ToArray();
        }

        private IEnumerable<int> Components(int glyph)
        {
            int at = Table("glyf") + _loca[glyph];
            if (_loca[glyph] == _loca[glyph + 1] || S16(at) >= 0) { yield break; }
            at += 10;
            int flags;
            do
            {
                flags = U16(at);
                yield return U16(at + 2);
                // Arguments are words or bytes, then an optional scale, x/y scale or 2x2 matrix.
                at += 4 + ((flags & 1) != 0 ? 4 : 2) + ((flags & 8) != 0 ? 2 : (flags & 0x40) != 0 ? 4 : (flags & 0x80) != 0 ? 8 : 0);
            }
            while ((flags & 0x20) != 0);
        }

        private void ReadCmap()
        {
            int cmap = Table("cmap"), best = -1, bestRank = 0;
            for (int i = 0; i < U16(cmap + 2); i++)
            {
                int platform = U16(cmap + 4 + 8 * i), encoding = U16(cmap + 6 + 8 * i);
                int sub = cmap + (int)U32(cmap + 8 + 8 * i), format = U16(sub);
                // Full-Unicode format 12 first, then the BMP's format 4.
                int rank = format == 12 && (platform == 3 || platform == 0) ? 2 : format == 4 && (platform == 3 && encoding == 1 || platform == 0) ? 1 : 0;
                if (rank > bestRank) { best = sub; bestRank = rank; }
            }
            if (best < 0) { return; }
            if (bestRank == 2)
            {
                for (int i = 0; i < (int)U32(best + 12); i++)
                {
                    int group = best + 16 + 12 * i;
                    uint start = U32(group), end = U32(group + 4), glyph = U32(group + 8);
                    for (uint c = start; c <= end; c++) { _glyphs[(int)c] = (int)(glyph + c - start); }
                }
                return;
            }
            int segments = U16(best + 6) / 2;
            int ends = best + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, ranges = deltas + 2 * segments;
            for (int s = 0; s < segments; s++)
            {
                int start = U16(starts + 2 * s), end = U16(ends + 2 * s), delta = U16(deltas + 2 * s), range = U16(ranges + 2 * s);
                for (int c = start; c <= end && c != 0xFFFF; c++)
                {
                    int g = range == 0 ? c + delta : U16(ranges + 2 * s + range + 2 * (c - start));
                    if (range != 0 && g != 0) { g += delta; }
                    if ((g & 0xFFFF) != 0) { _glyphs[c] = g & 0xFFFF; }
                }
            }
        }

        private string ReadPostScriptName()
        {
            if (!_tables.ContainsKey("name")) { return "Embedded"; }
            int name = Table("name"), strings = name + U16(name + 4);
            for (int i = 0; i < U16(name + 2); i++)
            {
                int r = name + 6 + 12 * i;
                if (U16(r + 6) != 6) { continue; }
                int platform = U16(r), length = U16(r + 8), at = strings + U16(r + 10);
                return platform == 3 || platform == 0
                    ? Encoding.BigEndianUnicode.GetString(_data, at, length)
                    : Encoding.ASCII.GetString(_data, at, length);
            }
            return "Embedded";
        }

        private int Table(string tag) =>
            _tables.TryGetValue(tag, out var t) ? t.Offset : throw new IOException("The TrueType font has no '" + tag + "' table.");

        private int U16(int at) => (_data[at] << 8) | _data[at + 1];

        private short S16(int at) => (short)U16(at);

        private uint U32(int at) => ((uint)U16(at) << 16) | (uint)U16(at + 2);

        private static uint Checksum(byte[] table)
        {
            uint sum = 0;
            for (int i = 0; i < table.Length; i += 4)
            {
                uint word = 0;
                for (int k = 0; k < 4; k++) { word = (word << 8) | (i + k < table.Length ? table[i + k] : 0u); }
                sum += word;
            }
            return sum;
        }

        private static void Write16(Stream o, int v) { o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v); }

        private static void Write32(Stream o, uint v) { Write16(o, (int)(v >> 16)); Write16(o, (int)(v & 0xFFFF)); }
    }
}
