namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// Where the user dragged a placed stamp, in page points. NaN marks a stamp the user deleted.
    /// </summary>
    public sealed class StampPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
