using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using Newtonsoft.Json;

namespace PdfTool;

/// <summary>
/// Applies a document spec's overlays to a PDF and reads the names of placed overlays back.
/// </summary>
public static class PdfApplyEngine
{
    // Base64 never holds '#', so the suffix "#<page>" or "#<page>.<k>" can always be told apart
    // from the overlay name before it.
    private static readonly Regex InstanceName = new Regex(@"^(.*)#\d+(\.\d+)?$", RegexOptions.CultureInvariant);

    public static void ApplyJson(Stream input, Stream output, string json, bool flatten)
    {
        DocumentSpec spec = JsonConvert.DeserializeObject<DocumentSpec>(json)
            ?? throw new FormatException("The document spec is empty.");
        // Both streams stay open: the caller reads the result back from the output.
        PdfReader reader = new PdfReader(input);
        reader.SetCloseStream(false);
        PdfWriter writer = new PdfWriter(output);
        writer.SetCloseStream(false);
        PdfDocument pdf = new PdfDocument(reader, writer);
        var painter = new OverlayPainter(pdf);
        var placer = new OverlayOutput(flatten);
        foreach (OverlaySpec overlay in spec.Overlays)
            ApplyOverlay(pdf, overlay, painter, placer);
        pdf.Close();
    }

    /// <summary>
    /// The overlay names of the annotations and flattened forms placed by ApplyJson. The stream is
    /// left open at the position it had.
    /// </summary>
    public static HashSet<string> GetOverlayNames(Stream pdf)
    {
        long start = pdf.Position;
        var names = new HashSet<string>(StringComparer.Ordinal);
        PdfReader reader = new PdfReader(pdf);
        reader.SetCloseStream(false);
        PdfDocument doc = new PdfDocument(reader);
        try
        {
            for (int i = 1; i <= doc.GetNumberOfPages(); i++)
            {
                PdfDictionary page = doc.GetPage(i).GetPdfObject();
                PdfArray? annots = page.GetAsArray(PdfName.Annots);
                for (int k = 0; annots != null && k < annots.Size(); k++)
                    AddName(names, annots.GetAsDictionary(k)?.GetAsString(PdfName.NM));
                PdfDictionary? xobjects = page.GetAsDictionary(PdfName.Resources)?.GetAsDictionary(PdfName.XObject);
                foreach (PdfName key in xobjects?.KeySet() ?? Enumerable.Empty<PdfName>())
                    AddName(names, xobjects!.GetAsStream(key)?.GetAsString(OverlayOutput.OverlayNameKey));
            }
        }
        finally
        {
            doc.Close();
            pdf.Position = start;
        }
        return names;
    }

    /// <summary>
    /// Strips the per-placement suffix from an instance name; false for a name that has none.
    /// </summary>
    public static bool TryGetOverlayName(string instanceName, out string overlayName)
    {
        Match m = InstanceName.Match(instanceName ?? string.Empty);
        overlayName = m.Success ? m.Groups[1].Value : string.Empty;
        return m.Success;
    }

    private static void AddName(HashSet<string> names, PdfString? value)
    {
        if (value != null && TryGetOverlayName(value.ToUnicodeString(), out string name))
            names.Add(name);
    }

    private static void ApplyOverlay(PdfDocument pdf, OverlaySpec overlay, OverlayPainter painter, OverlayOutput placer)
    {
        PlacementSpec placement = overlay.Placement;
        NotFoundFallbackSpec? notFound = placement.NotFound;
        int pageCount = pdf.GetNumberOfPages();
        IReadOnlyList<int> fallbackPages = PagesRangeParser.GetPages(
            string.IsNullOrWhiteSpace(notFound?.Pages) ? "all" : notFound!.Pages!, pageCount);
        foreach (int pageNumber in PagesRangeParser.GetPages(
            string.IsNullOrWhiteSpace(overlay.Pages) ? "all" : overlay.Pages!, pageCount))
        {
            OverlayPainter.Drawing drawing = painter.Measure(overlay.Primitives, pageNumber);
            // An overlay with nothing to draw has no box, so it is not placed at all.
            if (drawing.IsEmpty)
                continue;
            PdfPage page = pdf.GetPage(pageNumber);
            var frame = new PageFrame(page);
            // Lower-left corners on the page as a reader sees it, and the overlay's own turn.
            var spots = new List<(double U, double V)>();
            int turn = 0;
            if (placement.Mode == PlacementMode.corner)
            {
                spots.Add(frame.FromCorner(placement.Corner, placement.Offset, drawing.Size(0)));
            }
            else
            {
                IReadOnlyList<Rectangle> boxes = PickOccurrences(
                    TextAnchorSearcher.Find(page, placement.Text ?? string.Empty), placement.Occurrence);
                if (boxes.Count > 0)
                {
                    foreach (Rectangle box in boxes)
                    {
                        (double u, double v) = frame.ToReader(box);
                        spots.Add((u + At(placement.Offset, 0), v + At(placement.Offset, 1)));
                    }
                    Cover(pdf, page, TextMarkerHider.Hide(page, boxes));
                }
                else if (notFound?.Action == MarkerNotFoundAction.drawInPageCorner && fallbackPages.Contains(pageNumber))
                {
                    // Degrees counter-clockwise as the reader sees the page, as PDF angles run.
                    turn = notFound.Rotate ?? 0;
                    spots.Add(frame.FromCorner(notFound.Corner ?? placement.Corner, notFound.Offset, drawing.Size(turn)));
                }
            }
            for (int k = 0; k < spots.Count; k++)
            {
                string name = overlay.Name + "#" + pageNumber.ToString(CultureInfo.InvariantCulture)
                    + (k == 0 ? string.Empty : "." + k.ToString(CultureInfo.InvariantCulture));
                (double u, double v) = spots[k];
                if (placement.Overrides != null && placement.Overrides.TryGetValue(name, out double[]? moved))
                {
                    // An empty position is a placement the user deleted.
                    if (moved == null || moved.Length < 2)
                        continue;
                    (u, v) = (moved[0], moved[1]);
                }
                int total = turn + frame.Rotation;
                (double w, double h) = drawing.Size(turn);
                placer.Place(pdf, page, frame.ToUser(u, v, w, h), painter.Paint(drawing, total), name);
            }
        }
    }

    private static IReadOnlyList<Rectangle> PickOccurrences(IReadOnlyList<Rectangle> found, MarkerOccurrence occurrence)
    {
        if (found.Count == 0 || occurrence == MarkerOccurrence.all)
            return found;
        return new[] { occurrence == MarkerOccurrence.first ? found[0] : found[found.Count - 1] };
    }

    /// <summary>
    /// Paints white over marker boxes whose text could not be hidden.
    /// </summary>
    private static void Cover(PdfDocument pdf, PdfPage page, IReadOnlyList<Rectangle> boxes)
    {
        if (boxes.Count == 0)
            return;
        // The boxes are in default user space, which the page's own content may leave changed.
        new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdf).SaveState();
        PdfCanvas canvas = new PdfCanvas(page.NewContentStreamAfter(), page.GetResources(), pdf)
            .RestoreState()
            .SaveState()
            .SetFillColor(new DeviceRgb(1f, 1f, 1f));
        foreach (Rectangle box in boxes)
            canvas.Rectangle(box.GetX(), box.GetY(), box.GetWidth(), box.GetHeight());
        canvas.Fill().RestoreState();
    }

    internal static double At(double[]? values, int index) =>
        values != null && index < values.Length ? values[index] : 0;

    /// <summary>
    /// The visible page box and its /Rotate: maps between user space and the page as a reader
    /// sees it (origin at the lower-left, y up).
    /// </summary>
    private readonly struct PageFrame
    {
        private readonly double _x, _y, _w, _h;

        public PageFrame(PdfPage page)
        {
            Rectangle box = page.GetCropBox();
            (_x, _y, _w, _h) = (box.GetX(), box.GetY(), box.GetWidth(), box.GetHeight());
            Rotation = ((page.GetRotation() % 360) + 360) % 360;
        }

        /// <summary>
        /// Clockwise, as /Rotate turns the page for the reader.
        /// </summary>
        public int Rotation { get; }

        private bool Turned => Rotation == 90 || Rotation == 270;

        /// <summary>
        /// The offset runs from the corner inward on both axes.
        /// </summary>
        public (double U, double V) FromCorner(PageCorner corner, double[]? offset, (double W, double H) size)
        {
            double width = Turned ? _h : _w, height = Turned ? _w : _h;
            bool right = corner == PageCorner.topRight || corner == PageCorner.bottomRight;
            bool top = corner == PageCorner.topLeft || corner == PageCorner.topRight;
            double u = right ? width - At(offset, 0) - size.W : At(offset, 0);
            double v = top ? height - At(offset, 1) - size.H : At(offset, 1);
            return (u, v);
        }

        /// <summary>
        /// A user-space box's lower-left as a reader sees it.
        /// </summary>
        public (double U, double V) ToReader(Rectangle box)
        {
            (double u1, double v1) = ToReader(box.GetX(), box.GetY());
            (double u2, double v2) = ToReader(box.GetX() + box.GetWidth(), box.GetY() + box.GetHeight());
            return (Math.Min(u1, u2), Math.Min(v1, v2));
        }

        /// <summary>
        /// The user-space rectangle under a reader's box of w by h at (u, v).
        /// </summary>
        public Rectangle ToUser(double u, double v, double w, double h)
        {
            (double x1, double y1) = ToUser(u, v);
            (double x2, double y2) = ToUser(u + w, v + h);
            return new Rectangle((float)Math.Min(x1, x2), (float)Math.Min(y1, y2),
                (float)Math.Abs(x2 - x1), (float)Math.Abs(y2 - y1));
        }

        private (double, double) ToReader(double x, double y)
        {
            double rx = x - _x, ry = y - _y;
            switch (Rotation)
            {
                case 90: return (ry, _w - rx);
                case 180: return (_w - rx, _h - ry);
                case 270: return (_h - ry, rx);
                default: return (rx, ry);
            }
        }

        private (double, double) ToUser(double u, double v)
        {
            switch (Rotation)
            {
                case 90: return (_x + _w - v, _y + u);
                case 180: return (_x + _w - u, _y + _h - v);
                case 270: return (_x + v, _y + _h - u);
                default: return (_x + u, _y + v);
            }
        }
    }
}
