using PdfGraphicLayers.Infrastructure;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// One drawing element of an overlay. The JSON tells the kinds apart by Type.
    /// </summary>
    public abstract class PrimitiveSpec : ViewModelBase
    {
        public abstract string Type { get; }

        /// <summary>
        /// A new primitive of the kind Type names, or null for a kind that does not exist.
        /// </summary>
        public static PrimitiveSpec Create(string type)
        {
            switch (type)
            {
                case "text": return new TextPrimitiveSpec();
                case "rect": return new RectPrimitiveSpec();
                case "ellipse": return new EllipsePrimitiveSpec();
                case "line": return new LinePrimitiveSpec();
                case "polyline": return new PolylinePrimitiveSpec();
                case "image": return new ImagePrimitiveSpec();
                case "barcode": return new BarcodePrimitiveSpec();
                default: return null;
            }
        }
    }
}
