namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// What a rule stamps from: the document once, or each signature of the version.
    /// </summary>
    public enum RuleDataSource
    {
        document,
        signature
    }

    public enum BarcodeKind
    {
        qr,
        code128
    }

    /// <summary>
    /// Which way a stacking step moves the next stamp on the screen.
    /// </summary>
    public enum StepDirection
    {
        none,
        up,
        down,
        left,
        right,
        diagonal
    }
}
