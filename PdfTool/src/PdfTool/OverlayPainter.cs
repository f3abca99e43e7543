/*
 * Measures an overlay's primitives into a bounding box in overlay space and paints them into a
 * form XObject that a caller places on a page. Measure must run first: the Drawing it returns
 * gives Paint the form's size, the shift that puts the lowest bound at the form origin and the box
 * for any turn. Text is drawn with embedded fonts and the page number substituted, shapes and
 * lines as paths, pictures as image XObjects, and barcodes as filled rectangles for Code 128 or
 * QR. The font and image caches belong to _pdf, so one painter serves one document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using iText.IO.Font;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Extgstate;
using iText.Kernel.Pdf.Xobject;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace PdfTool;

/// <summary>
/// Draws an overlay's primitives into a form XObject whose box is the bounds of the primitives.
/// Fonts and images are made once per document and shared by every placement.
/// </summary>
internal sealed class OverlayPainter
{
    private readonly PdfDocument _pdf;
    /// <summary>
    /// Keyed by the trimmed name, ignoring case; null and blank names share the empty key.
    /// </summary>
    private readonly Dictionary<string, PdfFont> _fonts = new Dictionary<string, PdfFont>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the exact base64 text, so identical pictures in different primitives or overlays
    /// become one image XObject.
    /// </summary>
    private readonly Dictionary<string, PdfImageXObject> _images = new Dictionary<string, PdfImageXObject>(StringComparer.Ordinal);

    public OverlayPainter(PdfDocument pdf)
    {
        _pdf = pdf;
    }

    /// <summary>
    /// An overlay's primitives for one page with their bounds in overlay space.
    /// </summary>
    internal sealed class Drawing
    {
        public Drawing(IReadOnlyList<PrimitiveSpec> primitives, int pageNumber)
        {
            Primitives = primitives;
            PageNumber = pageNumber;
        }

        public IReadOnlyList<PrimitiveSpec> Primitives { get; }

        public int PageNumber { get; }

        /// <summary>
        /// The bounds start inverted, so the first Add sets all four; with no Add, MinX stays above
        /// MaxX, which IsEmpty reports.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

        public bool IsEmpty => MinX > MaxX;

        /// <summary>
        /// Clamped to 0, so an empty drawing measures 0 by 0 instead of a huge negative size.
        /// </summary>
        public double Width => Math.Max(0, MaxX - MinX);

        public double Height => Math.Max(0, MaxY - MinY);

        /// <summary>
        /// The size of the box after turning the drawing by degrees.
        /// </summary>
        public (double W, double H) Size(int degrees)
        {
            (double cos, double sin) = CosSin(degrees);
            // For example, width 100 and height 20 give 20 by 100 at 90 degrees (cos 0, sin 1),
            // and about 96.6 by 67.3 at 30 degrees.
            return (Math.Abs(Width * cos) + Math.Abs(Height * sin), Math.Abs(Width * sin) + Math.Abs(Height * cos));
        }

        public void Add(double x, double y, double w, double h)
        {
            // Width or height may be negative; taking the min and max of both ends keeps the box
            // right either way.
            MinX = Math.Min(MinX, Math.Min(x, x + w));
            MinY = Math.Min(MinY, Math.Min(y, y + h));
            MaxX = Math.Max(MaxX, Math.Max(x, x + w));
            MaxY = Math.Max(MaxY, Math.Max(y, y + h));
        }
    }

    public Drawing Measure(IReadOnlyList<PrimitiveSpec> primitives, int pageNumber)
    {
        var drawing = new Drawing(primitives, pageNumber);
        foreach (PrimitiveSpec primitive in primitives)
        {
            switch (primitive)
            {
                case TextPrimitiveSpec text:
                    PdfFont font = Font(text.Font);
                    // The page number is substituted before measuring, so a two-digit page
                    // measures wider than a one-digit one, matching what Paint draws.
                    string value = TextOf(text, pageNumber);
                    float size = (float)text.FontSize;
                    // The box starts at the baseline plus the descent, which is usually negative,
                    // and spans ascent minus descent; for example, ascent 7 and descent -2 give a
                    // box from y - 2 that is 9 high.
                    double descent = font.GetDescent(value, size);
                    drawing.Add(At(text.Position, 0), At(text.Position, 1) + descent,
                        font.GetWidth(value, size), font.GetAscent(value, size) - descent);
                    break;
                case ShapePrimitiveSpec shape:
                    AddStroked(drawing, shape.Rect, shape.Stroke, shape.StrokeWidth);
                    break;
                case LinePrimitiveSpec line:
                    AddPoints(drawing, new[] { line.From, line.To }, line.StrokeWidth);
                    break;
                case PolylinePrimitiveSpec polyline:
                    AddPoints(drawing, polyline.Points, polyline.StrokeWidth);
                    break;
                case ImagePrimitiveSpec image:
                    drawing.Add(At(image.Rect, 0), At(image.Rect, 1), At(image.Rect, 2), At(image.Rect, 3));
                    break;
                case BarcodePrimitiveSpec barcode:
                    drawing.Add(At(barcode.Rect, 0), At(barcode.Rect, 1), At(barcode.Rect, 2), At(barcode.Rect, 3));
                    break;
            }
        }
        return drawing;
    }

    /// <summary>
    /// A form XObject of the drawing turned counter-clockwise by degrees in user space, with the
    /// turned box's lower-left at its origin, so it can be placed by its lower-left corner.
    /// </summary>
    public PdfFormXObject Paint(Drawing drawing, int degrees)
    {
        // The form's BBox is the unturned drawing size; for a turn, /Matrix maps it into the
        // turned box.
        var form = new PdfFormXObject(new Rectangle(0, 0, (float)drawing.Width, (float)drawing.Height));
        // Whole turns keep the identity matrix.
        if (degrees % 360 != 0)
        {
            (double cos, double sin) = CosSin(degrees);
            double w = drawing.Width, h = drawing.Height;
            // The turned box's lowest corner moves to the origin.
            double e = -Math.Min(Math.Min(0, w * cos), Math.Min(-h * sin, w * cos - h * sin));
            double f = -Math.Min(Math.Min(0, w * sin), Math.Min(h * cos, w * sin + h * cos));
            // For example, width 100 and height 20 at 90 degrees give e 20 and f 0, so corner
            // (100, 20) maps to (0, 100), and the turned box fills 0..20 by 0..100, the same as
            // Size(90).
            form.GetPdfObject().Put(PdfName.Matrix, new PdfArray(new[] { cos, sin, -sin, cos, e, f }));
        }
        var canvas = new PdfCanvas(form, _pdf);
        // Moves overlay space so the drawing's lowest bound lands on the form origin, inside the
        // BBox.
        canvas.ConcatMatrix(1, 0, 0, 1, -drawing.MinX, -drawing.MinY);
        foreach (PrimitiveSpec primitive in drawing.Primitives)
        {
            // Each primitive gets its own graphics state, so colour, width and opacity set for one
            // never carry into the next.
            canvas.SaveState();
            switch (primitive)
            {
                case TextPrimitiveSpec text:
                    // A null colour draws opaque black; a blank colour string skips the text.
                    if (SetFill(canvas, text.Color ?? "#FF000000"))
                    {
                        canvas.BeginText()
                            .SetFontAndSize(Font(text.Font), (float)text.FontSize)
                            .MoveText(At(text.Position, 0), At(text.Position, 1))
                            .ShowText(TextOf(text, drawing.PageNumber))
                            .EndText();
                    }
                    break;
                case RectPrimitiveSpec rect:
                    canvas.Rectangle(At(rect.Rect, 0), At(rect.Rect, 1), At(rect.Rect, 2), At(rect.Rect, 3));
                    PaintPath(canvas, rect.Stroke, rect.StrokeWidth, rect.Fill);
                    break;
                case EllipsePrimitiveSpec ellipse:
                    double x = At(ellipse.Rect, 0), y = At(ellipse.Rect, 1);
                    canvas.Ellipse(x, y, x + At(ellipse.Rect, 2), y + At(ellipse.Rect, 3));
                    PaintPath(canvas, ellipse.Stroke, ellipse.StrokeWidth, ellipse.Fill);
                    break;
                case LinePrimitiveSpec line:
                    canvas.MoveTo(At(line.From, 0), At(line.From, 1)).LineTo(At(line.To, 0), At(line.To, 1));
                    PaintPath(canvas, line.Stroke, line.StrokeWidth, null);
                    break;
                case PolylinePrimitiveSpec polyline:
                    PaintPolyline(canvas, polyline);
                    break;
                case ImagePrimitiveSpec image:
                    PaintImage(canvas, image);
                    break;
                case BarcodePrimitiveSpec barcode:
                    PaintBarcode(canvas, barcode);
                    break;
            }
            canvas.RestoreState();
        }
        return form;
    }

    private static void PaintPolyline(PdfCanvas canvas, PolylinePrimitiveSpec polyline)
    {
        double[][] points = polyline.Points ?? Array.Empty<double[]>();
        // One point makes no path to stroke.
        if (points.Length < 2)
            return;
        canvas.MoveTo(At(points[0], 0), At(points[0], 1));
        for (int i = 1; i < points.Length; i++)
            canvas.LineTo(At(points[i], 0), At(points[i], 1));
        PaintPath(canvas, polyline.Stroke, polyline.StrokeWidth, null);
    }

    /// <summary>
    /// Fits the picture into its rect with its own proportions, centred.
    /// </summary>
    private void PaintImage(PdfCanvas canvas, ImagePrimitiveSpec spec)
    {
        if (string.IsNullOrEmpty(spec.Base64))
            return;
        if (!_images.TryGetValue(spec.Base64!, out PdfImageXObject? image))
        {
            image = new PdfImageXObject(ImageDataFactory.Create(Convert.FromBase64String(spec.Base64)));
            _images[spec.Base64!] = image;
        }
        double w = At(spec.Rect, 2), h = At(spec.Rect, 3);
        // The smaller ratio keeps the whole picture inside; for example, a 100 by 50 rect and a
        // 200 by 200 image give scale 0.25, a 50 by 50 picture moved 25 in on x.
        double scale = Math.Min(w / image.GetWidth(), h / image.GetHeight());
        double iw = image.GetWidth() * scale, ih = image.GetHeight() * scale;
        // An image XObject fills the unit square, so the matrix's a and d are the painted width
        // and height.
        canvas.AddXObjectWithTransformationMatrix(image, (float)iw, 0, 0, (float)ih,
            (float)(At(spec.Rect, 0) + (w - iw) / 2), (float)(At(spec.Rect, 1) + (h - ih) / 2));
    }

    private void PaintBarcode(PdfCanvas canvas, BarcodePrimitiveSpec spec)
    {
        string value = spec.Value ?? string.Empty;
        // An empty value or a blank colour draws nothing; a null colour is black.
        if (value.Length == 0 || !SetFill(canvas, spec.Color ?? "#FF000000"))
            return;
        double x = At(spec.Rect, 0), y = At(spec.Rect, 1), w = At(spec.Rect, 2), h = At(spec.Rect, 3);
        // Any other kind, including null, is drawn as a QR code.
        if (string.Equals(spec.Kind, "code128", StringComparison.OrdinalIgnoreCase))
        {
            bool[] bars = new Code128Writer().encode(value);
            double module = w / bars.Length;
            // The text takes the lowest fifth of the rect, the bars the rest.
            double textBand = spec.Options?.ShowText != false ? h / 5 : 0;
            for (int i = 0; i < bars.Length; i++)
            {
                int start = i;
                // Each run of dark modules becomes one rectangle; the loop's own increment then
                // steps past the light module that ended the run.
                while (i < bars.Length && bars[i])
                    i++;
                if (i > start)
                    canvas.Rectangle(x + start * module, y + textBand, (i - start) * module, h - textBand);
            }
            canvas.Fill();
            if (textBand > 0)
            {
                PdfFont font = Font(null);
                // The text is 80% of the band: a rect 50 high gives a band of 10 and a size of 8.
                float size = (float)(textBand * 0.8);
                // Raising the baseline by the descent keeps descenders inside the rect, and the
                // text is centred across w.
                canvas.BeginText()
                    .SetFontAndSize(font, size)
                    .MoveText(x + (w - font.GetWidth(value, size)) / 2, y - font.GetDescent(value, size))
                    .ShowText(value)
                    .EndText();
            }
            return;
        }
        // A margin of 0 leaves no quiet zone, so the modules fill the fitted square.
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.ERROR_CORRECTION] = EcLevel(spec.Options?.EcLevel),
            [EncodeHintType.CHARACTER_SET] = "UTF-8",
            [EncodeHintType.MARGIN] = 0,
        };
        // At size 0 the writer returns one matrix cell per module; the square is fitted and centred.
        BitMatrix matrix = new QRCodeWriter().encode(value, BarcodeFormat.QR_CODE, 0, 0, hints);
        // Cells are square and sized from the shorter side: a 25-module code in a 100 by 50 rect
        // gets 2-unit cells in a 50-unit square, 25 in from the left.
        double cell = Math.Min(w, h) / matrix.Width;
        double left = x + (w - cell * matrix.Width) / 2, top = y + (h + cell * matrix.Height) / 2;
        // Row 0 is the top of the code, but PDF y grows upward, so each row is drawn one cell
        // lower from top.
        for (int row = 0; row < matrix.Height; row++)
        {
            for (int col = 0; col < matrix.Width; col++)
            {
                int start = col;
                while (col < matrix.Width && matrix[col, row])
                    col++;
                // Runs of dark modules in a row become one rectangle.
                if (col > start)
                    canvas.Rectangle(left + start * cell, top - (row + 1) * cell, (col - start) * cell, cell);
            }
        }
        canvas.Fill();
    }

    private static ErrorCorrectionLevel EcLevel(string? level)
    {
        // Null, blank or unknown levels fall back to M.
        switch (level?.Trim().ToUpperInvariant())
        {
            case "L": return ErrorCorrectionLevel.L;
            case "Q": return ErrorCorrectionLevel.Q;
            case "H": return ErrorCorrectionLevel.H;
            default: return ErrorCorrectionLevel.M;
        }
    }

    private PdfFont Font(string? name)
    {
        string key = name?.Trim() ?? string.Empty;
        if (!_fonts.TryGetValue(key, out PdfFont? font))
        {
            // Identity-H reaches every glyph of the face, Cyrillic included.
            font = PdfFontFactory.CreateFont(FontRegistry.GetFontBytes(key), PdfEncodings.IDENTITY_H,
                PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            _fonts[key] = font;
        }
        return font;
    }

    private static string TextOf(TextPrimitiveSpec text, int pageNumber) =>
        (text.Value ?? string.Empty).Replace(pdftool.Const.PAGE_NUMBER_PLACEHOLDER,
            pageNumber.ToString(CultureInfo.InvariantCulture));

    private static void PaintPath(PdfCanvas canvas, string? stroke, double strokeWidth, string? fill)
    {
        // Both colours are set before painting, and when both are present one fill-and-stroke
        // operator paints the path.
        bool fills = SetFill(canvas, fill);
        bool strokes = SetStroke(canvas, stroke, strokeWidth);
        if (fills && strokes)
            canvas.FillStroke();
        else if (fills)
            canvas.Fill();
        else if (strokes)
            canvas.Stroke();
        else
            // The path must still be ended, or it would join the next one.
            canvas.EndPath();
    }

    /// <summary>
    /// False for an empty colour, which means no fill.
    /// </summary>
    private static bool SetFill(PdfCanvas canvas, string? color)
    {
        if (!TryParseColor(color, out DeviceRgb rgb, out float alpha))
            return false;
        canvas.SetFillColor(rgb);
        // Opacity needs an ExtGState, which is added only when alpha is below 1.
        if (alpha < 1)
            canvas.SetExtGState(new PdfExtGState().SetFillOpacity(alpha));
        return true;
    }

    private static bool SetStroke(PdfCanvas canvas, string? color, double width)
    {
        if (!TryParseColor(color, out DeviceRgb rgb, out float alpha))
            return false;
        canvas.SetStrokeColor(rgb).SetLineWidth((float)width);
        if (alpha < 1)
            canvas.SetExtGState(new PdfExtGState().SetStrokeOpacity(alpha));
        return true;
    }

    /// <summary>
    /// "#AARRGGBB", or "#RRGGBB" as opaque; blank means none.
    /// </summary>
    private static bool TryParseColor(string? text, out DeviceRgb rgb, out float alpha)
    {
        rgb = new DeviceRgb(0f, 0f, 0f);
        alpha = 1;
        string hex = (text ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length == 0)
            return false;
        // Non-blank text that is not six or eight hex digits throws instead of being skipped.
        if ((hex.Length != 8 && hex.Length != 6)
            || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint argb))
            throw new System.FormatException("Colour '" + text + "' is not #AARRGGBB.");
        // Six digits get alpha FF; for example, #80FF0000 gives alpha 128/255, about 0.502, and
        // pure red.
        if (hex.Length == 6)
            argb |= 0xFF000000;
        alpha = (argb >> 24) / 255f;
        rgb = new DeviceRgb(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f);
        return true;
    }

    private static void AddStroked(Drawing drawing, double[]? rect, string? stroke, double strokeWidth)
    {
        // Half of a stroke lies outside the path.
        double pad = string.IsNullOrWhiteSpace(stroke) ? 0 : strokeWidth / 2;
        // For example, rect 10, 10, 100, 50 with stroke width 4 measures from 8, 8 at 104 by 54.
        drawing.Add(At(rect, 0) - pad, At(rect, 1) - pad, At(rect, 2) + 2 * pad, At(rect, 3) + 2 * pad);
    }

    private static void AddPoints(Drawing drawing, double[]?[]? points, double strokeWidth)
    {
        double pad = strokeWidth / 2;
        // Each point adds a square of side strokeWidth centred on it, so a width-2 line from (0,
        // 0) to (10, 0) measures -1..11 by -1..1.
        foreach (double[]? p in points ?? Array.Empty<double[]>())
            drawing.Add(At(p, 0) - pad, At(p, 1) - pad, 2 * pad, 2 * pad);
    }

    private static (double Cos, double Sin) CosSin(int degrees)
    {
        // Quarter turns stay exact, so a turned box keeps its size to the last digit.
        switch (((degrees % 360) + 360) % 360)
        {
            case 0: return (1, 0);
            case 90: return (0, 1);
            case 180: return (-1, 0);
            case 270: return (0, -1);
            default:
                // Other angles use the raw degrees, since cosine and sine repeat every 360.
                double rad = degrees * Math.PI / 180;
                return (Math.Cos(rad), Math.Sin(rad));
        }
    }

    /// <summary>
    /// A null array or an index past its end reads as 0, so missing coordinates default to the
    /// origin.
    /// </summary>
    private static double At(double[]? values, int index) => PdfApplyEngine.At(values, index);
}
