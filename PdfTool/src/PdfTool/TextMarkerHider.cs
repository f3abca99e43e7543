using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using iText.IO.Source;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Canvas.Parser.Util;

namespace PdfTool
{
    /// <summary>
    /// Hides text drawn under marker boxes by switching those glyphs to an invisible text render
    /// mode instead of painting over them. The page content is only replaced when a re-parse of
    /// the rewritten content draws exactly the expected glyphs.
    /// </summary>
    internal static class TextMarkerHider
    {
        /// <summary>
        /// Glyph baselines before and after the rewrite must agree within this many user-space
        /// units on each axis, so number formatting in the rewritten operators cannot shift a glyph
        /// unnoticed.
        /// </summary>
        private const double PositionTolerance = 0.001;

        /// <summary>
        /// Hides the text under the given boxes and returns the boxes that could not be hidden,
        /// so the caller can fall back to drawing over them. On any failure the page is left
        /// untouched and every box is returned.
        /// </summary>
        public static IReadOnlyList<Rectangle> Hide(PdfPage page, IReadOnlyList<Rectangle> markerBoxes)
        {
            if (page == null) { throw new ArgumentNullException(nameof(page)); }
            // An empty box list is returned as it is, and the page is never parsed.
            if (markerBoxes.Count == 0) { return markerBoxes; }

            try
            {
                byte[] content = page.GetContentBytes();
                PdfResources resources = page.GetResources();
                // Without content bytes or resources there is nothing that can be re-parsed, so
                // every box is reported as not hidden.
                if (content == null || content.Length == 0 || resources == null)
                {
                    return markerBoxes;
                }

                ScanResult scan = Scan(content, resources, markerBoxes);

                // When no operator needs an edit, the original content stays in place and every
                // box is returned, including boxes whose glyphs were blocked.
                if (scan.Edits.Count == 0) { return markerBoxes; }

                byte[] rewritten = Splice(content, resources, scan.Edits);

                // The rewritten stream is only kept if re-parsing it yields the same glyph
                // sequence as the scan, so a faulty splice leaves the page as it was.
                if (!HasOnlyExpectedChanges(rewritten, resources, scan.Glyphs))
                {
                    return markerBoxes;
                }

                // The page's whole Contents entry is replaced by one new stream, because
                // GetContentBytes joined all original streams and the operator indexes count
                // across that joined content.
                page.Put(PdfName.Contents, new PdfStream(rewritten).MakeIndirect(page.GetDocument()));
                page.SetModified();

                // A box counts as handled only if one of its glyphs was hidden and none of its
                // glyphs was blocked; a box with no glyphs under it is returned as well.
                return markerBoxes
                    .Where((_, i) => !scan.IsHidden(i))
                    .ToList();
            }
            catch (Exception)
            {
                // Any parse or splice failure is caught before the page is modified, so the caller
                // can cover every box instead.
                return markerBoxes;
            }
        }

        /// <summary>
        /// The arguments of one text-showing operator and the strings it drew, from which a
        /// replacement is built that shows the same bytes with covered glyphs in a hidden
        /// render mode.
        /// </summary>
        private sealed class TextOperatorEdit
        {
            private readonly IReadOnlyList<PdfObject> _operands;

            public readonly List<ShownString> Strings = new List<ShownString>();

            public TextOperatorEdit(string op, IReadOnlyList<PdfObject> operands)
            {
                _operands = operands;
                Operator = op;
            }

            public string Operator { get; }

            /// <summary>
            /// True when at least one glyph the operator drew lies in a box.
            /// </summary>
            public bool HidesAnything
            {
                // A glyph lies in a box when its list of box indexes is not empty.
                get
                {
                    return Strings.Any(s => s.Glyphs.Any(g => g.Boxes.Count > 0));
                }
            }

            /// <summary>
            /// Whether the strings in the operands match what was drawn, byte for byte, and none
            /// of them was drawn with the stand-in for a missing font.
            /// </summary>
            public bool CanBeSplit(PdfFont missingFontStandIn)
            {
                List<PdfString> shown = ShownOperands().OfType<PdfString>().ToList();
                // A TJ array must hold exactly one string per text event the operator produced, or
                // glyphs could not be matched back to their operand.
                if (shown.Count != Strings.Count) { return false; }

                for (int index = 0; index < shown.Count; index++)
                {
                    if (ReferenceEquals(Strings[index].Font, missingFontStandIn)) { return false; }

                    IEnumerable<byte> drawn = Strings[index].Glyphs.SelectMany(g => g.Glyph.Code);
                    // Splitting re-emits the drawn code bytes as hex strings, so those bytes must
                    // be exactly the operand bytes or the text would change.
                    if (!drawn.SequenceEqual(shown[index].GetValueBytes())) { return false; }
                }

                return true;
            }

            public string BuildReplacement()
            {
                StringBuilder sb = new StringBuilder();

                // The " operator also sets word and character spacing and moves to the next line;
                // the replacement keeps those effects with Tw, Tc and T* before the TJ.
                if (Operator == "\"")
                {
                    sb.Append(Number(_operands[0])).Append(" Tw ").Append(Number(_operands[1])).Append(" Tc T*\n");
                }
                else if (Operator == "'")
                {
                    // The ' operator moves to the next line before it shows text, so T* is emitted
                    // first.
                    sb.Append("T*\n");
                }

                // The first glyph's render mode is used for every visible run and restored at the end.
                int renderMode = Strings.Count > 0 && Strings[0].Glyphs.Count > 0 ? Strings[0].Glyphs[0].Glyph.RenderMode
                                                                                   : 0;
                // The hidden mode keeps clipping when the original mode clips, so a clip path
                // still covers the same area.
                int hiddenMode = HiddenModeFor(renderMode);

                // Consecutive glyphs sharing a hidden state go into one TJ array; numbers in a TJ
                // array are kept as spacing.
                StringBuilder array = new StringBuilder();
                List<byte> run = new List<byte>();

                void FlushRun()
                {
                    if (run.Count == 0) { return; }

                    array.Append('<');
                    foreach (byte code in run)
                    {
                        array.Append(code.ToString("X2", CultureInfo.InvariantCulture));
                    }
                    array.Append('>');
                    run.Clear();
                }

                void FlushArray()
                {
                    FlushRun();
                    if (array.Length == 0) { return; }

                    sb.Append('[').Append(array).Append("] TJ\n");
                    array.Clear();
                }

                // The content starts out assumed to be in the visible mode, so a Tr is only
                // written at the first hidden glyph and at each later change of state.
                bool hidingNow = false;
                int stringIndex = 0;

                foreach (PdfObject operand in ShownOperands())
                {
                    if (operand is PdfNumber)
                    {
                        FlushRun();
                        // A spacing number ends the current string but stays in the same TJ array,
                        // so the glyph offsets do not change.
                        array.Append(' ').Append(Number(operand)).Append(' ');
                        continue;
                    }

                    // Strings line up with the string operands in order, as CanBeSplit has
                    // checked.
                    foreach ((GlyphRecord Glyph, List<int> Boxes) glyph in Strings[stringIndex].Glyphs)
                    {
                        if (glyph.Glyph.Hidden != hidingNow)
                        {
                            // Tr cannot change inside a TJ array, so the array is closed before
                            // each mode switch.
                            FlushArray();
                            sb.Append(glyph.Glyph.Hidden ? hiddenMode : renderMode).Append(" Tr\n");
                            hidingNow = glyph.Glyph.Hidden;
                        }
                        run.AddRange(glyph.Glyph.Code);
                    }
                    stringIndex++;
                }

                FlushArray();
                // If the last glyph was hidden, the original mode is set again so the operators
                // that follow keep drawing as before.
                if (hidingNow) { sb.Append(renderMode).Append(" Tr\n"); }
                return sb.ToString();
            }

            /// <summary>
            /// The operands that hold what the operator shows: a TJ's array elements, the third
            /// operand of ", and the first operand otherwise.
            /// </summary>
            private IEnumerable<PdfObject> ShownOperands()
            {
                switch (Operator)
                {
                    // A TJ whose operand is not an array shows nothing here.
                    case "TJ": return _operands[0] is PdfArray shown ? shown : Enumerable.Empty<PdfObject>();
                    case "\"": return new[] { _operands[2] };
                    default: return new[] { _operands[0] };
                }
            }

            private static string Number(PdfObject value)
            {
                // Up to six decimals are written with an invariant culture, so a value such as 0.5
                // is never written as "0,5".
                return ((PdfNumber)value).GetValue().ToString("0.######", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// One drawn glyph: its code bytes, baseline end points and render mode, and whether it
        /// is to be hidden.
        /// </summary>
        private sealed class GlyphRecord
        {
            public byte[] Code = Array.Empty<byte>();
            public Vector Start, End;
            public int RenderMode;

            public bool Hidden;

            public static GlyphRecord From(TextRenderInfo cri)
            {
                LineSegment baseline = cri.GetBaseline();

                return new GlyphRecord()
                {
                    Code = cri.GetPdfString().GetValueBytes(),
                    Start = baseline.GetStartPoint(),
                    End = baseline.GetEndPoint(),
                    RenderMode = cri.GetTextRenderMode()
                };
            }
        }

        /// <summary>
        /// All glyphs of the page in drawing order, the edits keyed by operator index, and per
        /// box whether a glyph in it is hidden or one could not be hidden.
        /// </summary>
        private sealed class ScanResult
        {
            public readonly List<GlyphRecord> Glyphs = new List<GlyphRecord>();

            public readonly Dictionary<int, TextOperatorEdit> Edits = new Dictionary<int, TextOperatorEdit>();

            public readonly bool[] HasHiddenGlyph, HasBlockedGlyph;

            public ScanResult(int boxCount)
            {
                HasHiddenGlyph = new bool[boxCount];
                HasBlockedGlyph = new bool[boxCount];
            }

            public bool IsHidden(int box)
            {
                return HasHiddenGlyph[box]
                    && !HasBlockedGlyph[box];
            }
        }

        /// <summary>
        /// Parses the page's content stream with the document's fonts and records every glyph
        /// and the edits wanted for the boxes.
        /// </summary>
        private static ScanResult Scan(byte[] content, PdfResources resources, IReadOnlyList<Rectangle> markerBoxes)
        {
            PdfFont standIn = PdfFontFactory.CreateFont();

            TextSink sink = new TextSink();
            ScanningProcessor processor = new ScanningProcessor(sink, standIn, markerBoxes);
            sink.Target = processor.OnText;

            processor.ProcessContent(content, resources);
            return processor.Result;
        }

        /// <summary>
        /// Copies every operator through untouched except the ones with an edit, which are
        /// replaced by their rewritten form.
        /// </summary>
        private static byte[] Splice(byte[] content, PdfResources resources, IReadOnlyDictionary<int, TextOperatorEdit> edits)
        {
            PdfTokenizer tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(content)));
            PdfCanvasParser parser = new PdfCanvasParser(tokens, resources);
            List<PdfObject> operands = new List<PdfObject>();

            using (MemoryStream o = new MemoryStream(content.Length + 256))
            {
                int copied = 0, index = 0, applied = 0;

                while (parser.Parse(operands).Count > 0)
                {
                    // The tokenizer position after Parse is the end of the operator just read; the
                    // bytes from the previous end up to this point are that operator and its
                    // operands.
                    int end = checked((int)tokens.GetPosition());
                    if (edits.TryGetValue(index, out TextOperatorEdit model))
                    {
                        // The parser puts the operator last in the operand list; if it differs
                        // from the scanned one, the numbering has drifted and the splice stops.
                        string readOperator = operands[operands.Count - 1].ToString();
                        if (readOperator != model.Operator)
                        {
                            throw new InvalidOperationException(string.Format("Content operator #{0} is not '{1}'.", index, model.Operator));
                        }

                        // The newlines keep the replacement from running into the tokens around
                        // it.
                        byte[] b = Encoding.ASCII.GetBytes("\n" + model.BuildReplacement() + "\n");
                        o.Write(b, 0, b.Length);
                        applied++;
                    }
                    else
                    {
                        o.Write(content, copied, end - copied);
                    }

                    copied = end;
                    index++;
                }

                // Bytes after the last operator, such as trailing whitespace, are copied
                // unchanged.
                o.Write(content, copied, content.Length - copied);

                // Every recorded edit must have been matched, or the rewritten stream would differ
                // from what the check expects.
                if (applied != edits.Count)
                {
                    throw new InvalidOperationException("Not every recorded text operator was found again.");
                }

                return o.ToArray();
            }
        }

        /// <summary>
        /// Whether the rewritten content draws the same glyphs as before, at the same places,
        /// with only the hidden ones switched to their hidden render mode.
        /// </summary>
        private static bool HasOnlyExpectedChanges(byte[] rewritten, PdfResources resources, IReadOnlyList<GlyphRecord> expected)
        {
            PdfFont standIn = PdfFontFactory.CreateFont();
            List<GlyphRecord> actual = new List<GlyphRecord>();

            TextSink sink = new TextSink
            {
                Target = info =>
                {
                    foreach (TextRenderInfo cri in info.GetCharacterRenderInfos())
                    {
                        actual.Add(GlyphRecord.From(cri));
                    }
                }
            };
            // The same font-tolerant processor as in the scan is used, so the glyph order and
            // count line up one to one.
            new TextAnchorSearcher.FontTolerantCanvasProcessor(sink, standIn).ProcessContent(rewritten, resources);

            if (actual.Count != expected.Count) { return false; }

            for (int index = 0; index < expected.Count; index++)
            {
                GlyphRecord glyph = expected[index];
                GlyphRecord found = actual[index];

                // For example, a glyph in mode 0 that was marked hidden has to come back in mode
                // 3, and one in mode 5 has to come back in mode 7.
                int wantMode = glyph.Hidden ? HiddenModeFor(glyph.RenderMode) : glyph.RenderMode;

                if (found.RenderMode != wantMode) { return false; }
                if (!glyph.Code.SequenceEqual(found.Code)) { return false; }
                if (!Near(glyph.Start, found.Start) || !Near(glyph.End, found.End)) { return false; }
            }

            return true;
        }

        private static bool Near(Vector a, Vector b)
        {
            return Math.Abs(a.Get(0) - b.Get(0)) <= PositionTolerance
                && Math.Abs(a.Get(1) - b.Get(1)) <= PositionTolerance;
        }

        /// <summary>
        /// Render modes below 4 become invisible (3); the clipping modes become clip only (7).
        /// </summary>
        private static int HiddenModeFor(int renderMode)
        {
            // Modes 0 to 3 become 3, which paints nothing, and modes 4 to 7 become 7, which only
            // adds to the clip.
            return renderMode < 4 ? 3 : 7;
        }

        private static bool IsTextShowingOperator(string op)
        {
            return op == "Tj" || op == "TJ" || op == "'" || op == "\"";
        }

        /// <summary>
        /// Passes every text render event to the target.
        /// </summary>
        private sealed class TextSink : IEventListener
        {
            public Action<TextRenderInfo> Target;

            public void EventOccurred(IEventData data, EventType type)
            {
                if (type == EventType.RENDER_TEXT)
                {
                    Target?.Invoke((TextRenderInfo)data);
                }
            }

            public ICollection<EventType> GetSupportedEvents()
            {
                return new HashSet<EventType> { EventType.RENDER_TEXT };
            }
        }

        /// <summary>
        /// Numbers the top-level operators the same way Splice does, records the text-showing
        /// ones with the glyphs they draw, and decides for each whether its covered glyphs can
        /// be hidden. Glyphs drawn outside a recordable operator block the boxes they lie in.
        /// </summary>
        private sealed class ScanningProcessor : TextAnchorSearcher.FontTolerantCanvasProcessor
        {
            private readonly IReadOnlyList<Rectangle> _markerBoxes;

            public ScanningProcessor(TextSink sink, PdfFont missingFontStandIn, IReadOnlyList<Rectangle> markerBoxes)
                : base(sink, missingFontStandIn)
            {
                _markerBoxes = markerBoxes;
                Result = new ScanResult(markerBoxes.Count);
                _operatorIndex = -1;
            }

            public ScanResult Result { get; }

            protected override void InvokeOperator(PdfLiteral @operator, IList<PdfObject> operands)
            {
                // Operators run inside a nested operation, such as a form XObject, are not
                // numbered, so the numbering matches the top-level loop in Splice.
                if (_depth != 0)
                {
                    base.InvokeOperator(@operator, operands);
                    return;
                }

                _operatorIndex++;
                string op = @operator.ToString();

                if (IsTextShowingOperator(op))
                {
                    // Only the four text-showing operators start a record; OnText attaches strings
                    // to it while the base class runs.
                    _current = new TextOperatorEdit(op, new List<PdfObject>(operands));
                }

                _depth++;
                try
                {
                    base.InvokeOperator(@operator, operands);
                }
                finally
                {
                    _depth--;
                }

                TextOperatorEdit made = _current;
                _current = null;

                // Operators that cover nothing are left out of the edits, so their bytes are
                // copied unchanged.
                if (made == null || !made.HidesAnything) { return; }

                List<(GlyphRecord Glyph, List<int> Boxes)> covered = made.Strings
                    .SelectMany(s => s.Glyphs)
                    .Where(g => g.Boxes.Count > 0)
                    .ToList();

                // When an operator cannot be split, its covered glyphs stay visible and their
                // boxes are marked blocked, so the caller covers them.
                if (!made.CanBeSplit(MissingFontStandIn))
                {
                    foreach (int box in covered.SelectMany(g => g.Boxes))
                    {
                        Result.HasBlockedGlyph[box] = true;
                    }
                    return;
                }

                foreach ((GlyphRecord Glyph, List<int> Boxes) glyph in covered)
                {
                    glyph.Glyph.Hidden = true;

                    foreach (int box in glyph.Boxes)
                    {
                        Result.HasHiddenGlyph[box] = true;
                    }
                }

                // The edit is keyed by the top-level operator index that Splice counts again.
                Result.Edits[_operatorIndex] = made;
            }

            /// <summary>
            /// Records every drawn glyph with the boxes its center lies in.
            /// </summary>
            public void OnText(TextRenderInfo info)
            {
                // Text drawn with no record open, such as text inside a form XObject, cannot be
                // rewritten here.
                bool wanted = _current != null;
                ShownString shown = wanted ? new ShownString(info.GetFont()) : null;

                foreach (TextRenderInfo cri in info.GetCharacterRenderInfos())
                {
                    GlyphRecord g = GlyphRecord.From(cri);

                    Result.Glyphs.Add(g);

                    // Only the glyph's center point is tested, so a glyph that sticks partly out
                    // of a box still counts as inside.
                    List<int> boxes = BoxesContainingCenterOf(TextAnchorSearcher.GetCharRect(cri));

                    if (shown != null) { shown.Glyphs.Add((g, boxes)); }

                    // Glyphs in a recorded operator block their boxes only later, and only when
                    // the operator cannot be split.
                    if (wanted) { continue; }

                    foreach (int box in boxes)
                    {
                        Result.HasBlockedGlyph[box] = true;
                    }
                }

                if (shown != null) { _current.Strings.Add(shown); }
            }

            private List<int> BoxesContainingCenterOf(Rectangle glyph)
            {
                float cx = glyph.GetX() + glyph.GetWidth() / 2f;
                float cy = glyph.GetY() + glyph.GetHeight() / 2f;

                List<int> result = new List<int>();
                for (int index = 0; index < _markerBoxes.Count; index++)
                {
                    Rectangle box = _markerBoxes[index];
                    // Box edges are inclusive, so one center can fall in several boxes that touch.
                    if (cx >= box.GetX() && cx <= box.GetX() + box.GetWidth()
                        && cy >= box.GetY() && cy <= box.GetY() + box.GetHeight())
                    { result.Add(index); }
                }
                return result;
            }

            private int _depth, _operatorIndex;
            private TextOperatorEdit _current;
        }

        /// <summary>
        /// One string drawn by an operator, with the font it was drawn in and every glyph with
        /// the boxes its center lies in.
        /// </summary>
        private sealed class ShownString
        {
            public ShownString(PdfFont font) { Font = font; }

            public PdfFont Font { get; }

            public readonly List<(GlyphRecord Glyph, List<int> Boxes)> Glyphs = new List<(GlyphRecord Glyph, List<int> Boxes)>();
        }
    }
}
