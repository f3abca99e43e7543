using System.Collections.Generic;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;

namespace PdfTool;

// The two ways a placed form XObject can be emitted. Annot mode adds a
// Stamp annotation whose normal appearance is the form XObject and which
// carries the instance name. Flatten mode draws the form from a content
// stream appended to the page.
internal sealed class OverlayOutput
{
    // Key on a flattened form XObject holding the overlay's instance name
    // as a UTF-16BE string.
    public static readonly PdfName OverlayNameKey = new PdfName("PilotOverlay");

    /// <summary>
    /// Fixed for the instance's lifetime, so one output never mixes annotation and flattened
    /// placement.
    /// </summary>
    private readonly bool _flatten;
    // Pages whose original content has already been wrapped in q…Q.
    private readonly HashSet<PdfDictionary> _isolatedPages =
        new HashSet<PdfDictionary>();

    public OverlayOutput(bool flatten)
    {
        _flatten = flatten;
    }

    public void Place(PdfDocument pdf, PdfPage page, Rectangle rectOnPage,
        PdfFormXObject xobj, string instanceName)
    {
        if (!_flatten)
        {
            // The annotation rectangle positions the appearance, so no translation matrix is
            // needed here.
            var annot = new PdfStampAnnotation(rectOnPage);
            annot.SetName(new PdfString(instanceName));
            annot.SetFlag(PdfAnnotation.PRINT);
            annot.SetNormalAppearance(xobj.GetPdfObject());
            page.AddAnnotation(annot);
            return;
        }
        // Tags the shared form object itself, so placing the same XObject twice keeps only the
        // last name.
        xobj.GetPdfObject().Put(OverlayNameKey,
            new PdfString(instanceName, "UnicodeBig"));
        // Must run before the overlay stream is appended, so the closing Q lands ahead of the
        // overlay.
        IsolatePageContent(pdf, page);
        // The translation moves the form's origin to the rectangle's lower-left corner;
        // save/restore keeps it from leaking into later overlays.
        new PdfCanvas(page.NewContentStreamAfter(), page.GetResources(), pdf)
            .SaveState()
            .ConcatMatrix(1, 0, 0, 1, rectOnPage.GetX(), rectOnPage.GetY())
            .AddXObject(xobj)
            .RestoreState();
    }

    // Wraps the page's original content in q…Q, once per page, so any
    // graphics state it leaves behind does not affect overlays appended
    // after it.
    private void IsolatePageContent(PdfDocument pdf, PdfPage page)
    {
        // Keyed by page dictionary, so a second overlay on the same page adds no extra q…Q pair.
        if (!_isolatedPages.Add(page.GetPdfObject()))
            return;
        page.NewContentStreamBefore().GetOutputStream().WriteString("q\n");
        page.NewContentStreamAfter().GetOutputStream().WriteString("Q\n");
    }
}
