/*
 * Rectangles and ellipses share this geometry and these colours, and their Type strings are the
 * names that PrimitiveSpec.Create maps back to each class. X, Y, W and H are views over Rect; they
 * are left out of the JSON and write back through Rect.
 */
using Newtonsoft.Json;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// A shape drawn in Rect as [x, y, w, h]. An empty Stroke or Fill draws no outline or no fill.
    /// </summary>
    public abstract class ShapePrimitiveSpec : PrimitiveSpec
    {
        private double[] _rect = new double[] { 0, 0, 100, 50 };
        /// <summary>
        /// Normalize4 fills missing numbers from 0, 0, 100, 50, so [10, 20] becomes [10, 20, 100,
        /// 50]. When the array changes, the four views are notified too.
        /// </summary>
        public double[] Rect { get { return _rect; } set { if (Set(ref _rect, SpecArrays.Normalize4(value, 0, 0, 100, 50))) { OnPropertyChanged("X"); OnPropertyChanged("Y"); OnPropertyChanged("W"); OnPropertyChanged("H"); } } }

        /// <summary>
        /// With4 returns the same array for an unchanged number, so the reference test skips a Set
        /// that would change nothing.
        /// </summary>
        [JsonIgnore] public double X { get { return SpecArrays.Get4(Rect, 0, 0); } set { var v = SpecArrays.With4(Rect, 0, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double Y { get { return SpecArrays.Get4(Rect, 1, 0); } set { var v = SpecArrays.With4(Rect, 1, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double W { get { return SpecArrays.Get4(Rect, 2, 0); } set { var v = SpecArrays.With4(Rect, 2, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double H { get { return SpecArrays.Get4(Rect, 3, 0); } set { var v = SpecArrays.With4(Rect, 3, value, 0,0,100,50); if (v != Rect) Rect = v; } }

        private string _stroke = "#FF000000";
        public string Stroke { get { return _stroke; } set { Set(ref _stroke, value ?? string.Empty); } }

        private double _strokeWidth = 1.0;
        public double StrokeWidth { get { return _strokeWidth; } set { Set(ref _strokeWidth, value); } }

        private string _fill = string.Empty;
        public string Fill { get { return _fill; } set { Set(ref _fill, value ?? string.Empty); } }
    }

    public sealed class RectPrimitiveSpec : ShapePrimitiveSpec
    {
        public override string Type { get { return "rect"; } }
    }

    public sealed class EllipsePrimitiveSpec : ShapePrimitiveSpec
    {
        public override string Type { get { return "ellipse"; } }
    }
}
