/*
 * Serializable line primitive with From and To points as two-element arrays, plus a stroke colour
 * and width; X1, Y1, X2 and Y2 are JsonIgnore editor views over the two arrays.
 */
using Newtonsoft.Json;

namespace PdfGraphicLayers.Models
{
    public sealed class LinePrimitiveSpec : PrimitiveSpec
    {
        public override string Type { get { return "line"; } }

        /// <summary>
        /// Starts as [0,0]; with To at [100,0], a new line is 100 units long and horizontal.
        /// </summary>
        private double[] _from = new double[2];
        public double[] From
        {
            get { return _from; }
            set
            {
                // Normalize2 gets the same 0,0 defaults as the field; a real change also notifies
                // X1 and Y1.
                var v = SpecArrays.Normalize2(value, 0, 0);
                if (Set(ref _from, v, "From"))
                {
                    OnPropertyChanged("X1");
                    OnPropertyChanged("Y1");
                }
            }
        }

        private double[] _to = new double[] { 100, 0 };
        public double[] To
        {
            get { return _to; }
            set
            {
                // Normalize2 gets the same 100,0 defaults as the field; a real change also
                // notifies X2 and Y2.
                var v = SpecArrays.Normalize2(value, 100, 0);
                if (Set(ref _to, v, "To"))
                {
                    OnPropertyChanged("X2");
                    OnPropertyChanged("Y2");
                }
            }
        }

        /// <summary>
        /// Each setter writes the whole array back only when SpecArrays.With2 returns a different
        /// instance. The point is then stored through From or To, and its paired coordinate is
        /// notified too. The defaults passed match each array's initial values.
        /// </summary>
        [JsonIgnore] public double X1 { get { return SpecArrays.Get2(From, 0, 0); } set { var v=SpecArrays.With2(From, 0, value, 0,0); if (v!=From) From=v; } }
        [JsonIgnore] public double Y1 { get { return SpecArrays.Get2(From, 1, 0); } set { var v=SpecArrays.With2(From, 1, value, 0,0); if (v!=From) From=v; } }
        [JsonIgnore] public double X2 { get { return SpecArrays.Get2(To, 0, 100); } set { var v=SpecArrays.With2(To, 0, value, 100,0); if (v!=To) To=v; } }
        [JsonIgnore] public double Y2 { get { return SpecArrays.Get2(To, 1, 0); } set { var v=SpecArrays.With2(To, 1, value, 100,0); if (v!=To) To=v; } }

        private string _stroke = "#FF000000";
        public string Stroke { get { return _stroke; } set { Set(ref _stroke, value ?? string.Empty, "Stroke"); } }

        private double _strokeWidth = 1.0;
        public double StrokeWidth { get { return _strokeWidth; } set { Set(ref _strokeWidth, value, "StrokeWidth"); } }
    }
}
