/*
 * Serializable barcode primitive. Kind, an [x,y,w,h] Rect, the encoded Value, a free-form Options
 * dictionary and a colour are written to JSON. JsonIgnore members expose the same data to the
 * editor as separate coordinates, kind flags and option fields. Setters route through Set and
 * raise notifications for the members that depend on them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PdfGraphicLayers.Models
{
    public sealed class BarcodePrimitiveSpec : PrimitiveSpec
    {
        private BarcodeKind _kind;
        public override string Type { get { return "barcode"; } }
        /// <summary>
        /// A Kind change also notifies IsQr and IsCode128, which are computed from it.
        /// </summary>
        public BarcodeKind Kind { get { return _kind; } set { if (Set(ref _kind, value, "Kind")) { OnPropertyChanged("IsQr"); OnPropertyChanged("IsCode128"); } } }
        // { rect: [x,y,w,h] }
        private double[] _rect = new double[] { 0, 0, 160, 160 };
        /// <summary>
        /// Incoming arrays pass through SpecArrays.Normalize4 with the 0,0,160,160 defaults; a real
        /// change also notifies X, Y, W and H.
        /// </summary>
        public double[] Rect { get { return _rect; } set { var v = SpecArrays.Normalize4(value, 0, 0, 160, 160); if (Set(ref _rect, v, "Rect")) { OnPropertyChanged("X"); OnPropertyChanged("Y"); OnPropertyChanged("W"); OnPropertyChanged("H"); } } }

        /// <summary>
        /// Each coordinate setter builds a candidate with SpecArrays.With4 and assigns Rect only
        /// when that returns a different array instance. The write then goes through Normalize4 and
        /// the Rect notifications.
        /// </summary>
        [JsonIgnore] public double X { get { return SpecArrays.Get4(Rect, 0, 0); } set { var v = SpecArrays.With4(Rect, 0, value, 0,0,160,160); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double Y { get { return SpecArrays.Get4(Rect, 1, 0); } set { var v = SpecArrays.With4(Rect, 1, value, 0,0,160,160); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double W { get { return SpecArrays.Get4(Rect, 2, 0); } set { var v = SpecArrays.With4(Rect, 2, value, 0,0,160,160); if (v != Rect) Rect = v; } }
        [JsonIgnore] public double H { get { return SpecArrays.Get4(Rect, 3, 0); } set { var v = SpecArrays.With4(Rect, 3, value, 0,0,160,160); if (v != Rect) Rect = v; } }

        // => { value: "...", options: {...}, color: "#AARRGGBB" }
        private string _value = string.Empty;
        public string Value { get { return _value; } set { Set(ref _value, value ?? string.Empty, "Value"); } }

        private Dictionary<string, object> _options = new Dictionary<string, object>();
        /// <summary>
        /// Null is replaced by an empty dictionary.
        /// </summary>
        public Dictionary<string, object> Options { get { return _options; } set { Set(ref _options, value ?? new Dictionary<string, object>(), "Options"); } }

        private string _color = "#FF000000";
        public string Color { get { return _color; } set { Set(ref _color, value ?? string.Empty, "Color"); } }

        // UI-only helpers
        [JsonIgnore] public bool IsQr { get { return Kind == BarcodeKind.qr; } }
        [JsonIgnore] public bool IsCode128 { get { return Kind == BarcodeKind.code128; } }
        [JsonIgnore] public string EcLevel
        {
            get
            {
                // A missing or null 'ecLevel' entry gives 'M'; any stored object is returned
                // through ToString.
                if (Options != null && Options.TryGetValue("ecLevel", out var v) && v != null) return v.ToString() ?? "M";
                return "M";
            }
            // Writes into the dictionary in place, so only EcLevel is notified, not Options.
            set { if (Options == null) Options = new Dictionary<string, object>(); Options["ecLevel"] = value ?? "M"; OnPropertyChanged("EcLevel"); }
        }

        [JsonIgnore] public bool ShowText
        {
            get {
                if (Options != null && Options.TryGetValue("showText", out var v) && v != null)
                {
                    // Accepts a real bool or text such as 'false'; anything else, or a missing
                    // key, means true.
                    if (v is bool stored) return stored;
                    if (bool.TryParse(v.ToString(), out var b)) return b;
                }
                return true;
            }
            set { if (Options == null) Options = new Dictionary<string, object>(); Options["showText"] = value; OnPropertyChanged("ShowText"); }
        }
    }

}
