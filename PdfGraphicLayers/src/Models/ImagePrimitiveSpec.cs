/*
 * Serializable image primitive holding an [x,y,w,h] Rect (default 100 by 50) and the image as
 * Base64 text. X, Y, W and H are JsonIgnore views of Rect for the editor.
 */
using Newtonsoft.Json;

namespace PdfGraphicLayers.Models
{
    public sealed class ImagePrimitiveSpec : PrimitiveSpec
    {
        public override string Type { get { return "image"; } }

        // { rect: [x,y,w,h] }
        private double[] _rect = new double[] { 0, 0, 100, 50 };
        public double[] Rect { get { return _rect; } set { var v = SpecArrays.Normalize4(value, 0, 0, 100, 50); if (Set(ref _rect, v, "Rect")) { OnPropertyChanged("X"); OnPropertyChanged("Y"); OnPropertyChanged("W"); OnPropertyChanged("H"); } } }

        /// <summary>
        /// Assigns Rect only when SpecArrays.With4 returns a different instance, so the change
        /// still passes through Normalize4 and notifies all four coordinates.
        /// </summary>
        [JsonIgnore] public double X { get { return SpecArrays.Get4(Rect, 0, 0); } set { var v = SpecArrays.With4(Rect, 0, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double Y { get { return SpecArrays.Get4(Rect, 1, 0); } set { var v = SpecArrays.With4(Rect, 1, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double W { get { return SpecArrays.Get4(Rect, 2, 0); } set { var v = SpecArrays.With4(Rect, 2, value, 0,0,100,50); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double H { get { return SpecArrays.Get4(Rect, 3, 0); } set { var v = SpecArrays.With4(Rect, 3, value, 0,0,100,50); if (v != Rect) Rect = v; } }

        /// <summary>
        /// Null becomes an empty string.
        /// </summary>
        public string Base64 { get { return _base64; } set { Set(ref _base64, value ?? string.Empty, "Base64"); } }
        private string _base64 = string.Empty;
    }
}
