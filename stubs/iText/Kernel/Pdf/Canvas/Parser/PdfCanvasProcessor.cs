// Stand-in for iText 7's PdfCanvasProcessor (iText.Kernel.Pdf.Canvas.Parser): runs content operators and raises text events.
using System.Collections.Generic;
using iText.IO.Source;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Canvas.Parser.Util;

namespace iText.Kernel.Pdf.Canvas.Parser
{
    /// <summary>
    /// Runs a content stream's operators over a stack of graphics states while tracking the text
    /// and line matrices. Each shown string becomes a TextRenderInfo sent to the listener as
    /// RENDER_TEXT, and the text matrix then advances by its width. Form XObjects run recursively
    /// under their own matrix and resources. Only the state, transformation and text operators in
    /// the switch take effect, and RENDER_TEXT is the only event raised, unlike iText, which also
    /// raises path, image, clip and begin/end text events.
    /// </summary>
    public enum EventType
    {
        RENDER_TEXT
    }

    /// <summary>The graphics state's text part and the current transformation.</summary>
    public class CanvasGraphicsState
    {
        internal Matrix Ctm = new Matrix();
        internal float CharSpacing, WordSpacing, HorizontalScaling = 1, Leading, FontSize, Rise;
        internal int RenderMode;
        internal PdfFont Font;

        internal CanvasGraphicsState Copy() => (CanvasGraphicsState)MemberwiseClone();
    }

    public class PdfCanvasProcessor
    {
        private readonly IEventListener _listener;
        private readonly Stack<CanvasGraphicsState> _states = new Stack<CanvasGraphicsState>();
        private readonly Stack<PdfResources> _resources = new Stack<PdfResources>();
        private readonly Dictionary<PdfDictionary, PdfFont> _fonts = new Dictionary<PdfDictionary, PdfFont>();
        private Matrix _textMatrix = new Matrix(), _lineMatrix = new Matrix();

        public PdfCanvasProcessor(IEventListener eventListener)
        {
            _listener = eventListener;
            _states.Push(new CanvasGraphicsState());
        }

        public virtual void ProcessPageContent(PdfPage page) => ProcessContent(page.GetContentBytes(), page.GetResources());

        public virtual void ProcessContent(byte[] contentBytes, PdfResources resources)
        {
            _resources.Push(resources);
            var tokens = new PdfTokenizer(new RandomAccessFileOrArray(new RandomAccessSourceFactory().CreateSource(contentBytes)));
            var parser = new PdfCanvasParser(tokens, resources);
            var operands = new List<PdfObject>();
            while (parser.Parse(operands).Count > 0)
                InvokeOperator((PdfLiteral)operands[operands.Count - 1], operands);
            _resources.Pop();
        }

        /// <summary>Runs one operator; the operands end with the operator itself.</summary>
        protected virtual void InvokeOperator(PdfLiteral @operator, IList<PdfObject> operands)
        {
            CanvasGraphicsState gs = _states.Peek();
            float F(int i) => (operands[i] as PdfNumber)?.FloatValue() ?? 0;
            switch (@operator.ToString())
            {
                case "q": _states.Push(gs.Copy()); break;
                case "Q": if (_states.Count > 1) _states.Pop(); break;
                case "cm": gs.Ctm = new Matrix(F(0), F(1), F(2), F(3), F(4), F(5)).Multiply(gs.Ctm); break;
                case "BT": _textMatrix = _lineMatrix = new Matrix(); break;
                case "Tc": gs.CharSpacing = F(0); break;
                case "Tw": gs.WordSpacing = F(0); break;
                case "Tz": gs.HorizontalScaling = F(0) / 100; break;
                case "TL": gs.Leading = F(0); break;
                case "Ts": gs.Rise = F(0); break;
                case "Tr": gs.RenderMode = (int)F(0); break;
                case "Tf":
                    PdfName name = operands[0] as PdfName;
                    gs.Font = GetFont(name == null ? null : _resources.Peek()?.GetResource(PdfName.Font)?.GetAsDictionary(name));
                    gs.FontSize = F(1);
                    break;
                case "Td": MoveLine(F(0), F(1)); break;
                case "TD": gs.Leading = -F(1); MoveLine(F(0), F(1)); break;
                case "Tm": _textMatrix = _lineMatrix = new Matrix(F(0), F(1), F(2), F(3), F(4), F(5)); break;
                case "T*": MoveLine(0, -gs.Leading); break;
                case "Tj": Show(operands[0] as PdfString); break;
                case "'": MoveLine(0, -gs.Leading); Show(operands[0] as PdfString); break;
                case "\"":
                    gs.WordSpacing = F(0);
                    gs.CharSpacing = F(1);
                    MoveLine(0, -gs.Leading);
                    Show(operands[2] as PdfString);
                    break;
                case "TJ":
                    foreach (PdfObject item in operands[0] as PdfArray ?? new PdfArray())
                    {
                        if (item is PdfString s) Show(s);
                        // A number moves the next glyphs left by thousandths of the font size.
                        else if (item is PdfNumber n)
                            _textMatrix = new Matrix(-n.FloatValue() / 1000 * gs.FontSize * gs.HorizontalScaling, 0).Multiply(_textMatrix);
                    }
                    break;
                case "Do": ShowXObject(operands[0] as PdfName); break;
            }
        }

        /// <summary>The font of a font dictionary, read once per dictionary.</summary>
        protected virtual PdfFont GetFont(PdfDictionary fontDict)
        {
            if (fontDict != null && _fonts.TryGetValue(fontDict, out PdfFont known)) return known;
            PdfFont font = PdfFontFactory.CreateFont(fontDict);
            _fonts[fontDict] = font;
            return font;
        }

        private void MoveLine(float tx, float ty) => _textMatrix = _lineMatrix = new Matrix(tx, ty).Multiply(_lineMatrix);

        private void Show(PdfString text)
        {
            CanvasGraphicsState gs = _states.Peek();
            if (text == null || gs.Font == null) return;
            var info = new TextRenderInfo(text, gs.Copy(), _textMatrix);
            if (_listener.GetSupportedEvents()?.Contains(EventType.RENDER_TEXT) != false)
                _listener.EventOccurred(info, EventType.RENDER_TEXT);
            _textMatrix = new Matrix(info.Advance, 0).Multiply(_textMatrix);
        }

        /// <summary>Runs a form XObject's content in its own matrix and resources; images raise nothing here.</summary>
        private void ShowXObject(PdfName name)
        {
            PdfStream form = name == null ? null : _resources.Peek()?.GetResource(PdfName.XObject)?.GetAsStream(name);
            if (form == null || !PdfName.Form.Equals(form.GetAsName(PdfName.Subtype))) return;
            int depth = _states.Count;
            CanvasGraphicsState gs = _states.Peek().Copy();
            float[] m = form.GetAsArray(PdfName.Matrix)?.ToFloatArray();
            if (m != null && m.Length == 6) gs.Ctm = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]).Multiply(gs.Ctm);
            _states.Push(gs);
            Matrix text = _textMatrix, line = _lineMatrix;
            PdfDictionary own = form.GetAsDictionary(PdfName.Resources);
            ProcessContent(form.GetBytes(), own != null ? new PdfResources(own) : _resources.Peek());
            (_textMatrix, _lineMatrix) = (text, line);
            while (_states.Count > depth) _states.Pop();
        }
    }
}
