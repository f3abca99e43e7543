using Newtonsoft.Json;
using PdfTool;

namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// Text whose baseline starts at Position. Value may hold {keywords} that are filled from the
    /// document before stamping.
    /// </summary>
    public sealed class TextPrimitiveSpec : PrimitiveSpec
    {
        public override string Type { get { return "text"; } }

        private string _value = string.Empty;
        public string Value { get { return _value; } set { Set(ref _value, value ?? string.Empty); } }

        private double[] _position = new double[2];
        public double[] Position { get { return _position; } set { if (Set(ref _position, SpecArrays.Normalize2(value))) { OnPropertyChanged("X"); OnPropertyChanged("Y"); } } }

        [JsonIgnore] public double X { get { return SpecArrays.Get2(Position, 0); } set { var v = SpecArrays.With2(Position, 0, value); if (v != Position) Position = v; } }
        [JsonIgnore] public double Y { get { return SpecArrays.Get2(Position, 1); } set { var v = SpecArrays.With2(Position, 1, value); if (v != Position) Position = v; } }

        private string _font = FontRegistry.DefaultFont;
        /// <summary>
        /// A font name or alias the engine's FontRegistry knows.
        /// </summary>
        public string Font { get { return _font; } set { Set(ref _font, value ?? string.Empty); } }

        private double _fontSize = 12;
        public double FontSize { get { return _fontSize; } set { Set(ref _fontSize, value); } }

        private string _color = "#FF000000";
        public string Color { get { return _color; } set { Set(ref _color, value ?? string.Empty); } }

        private bool _hideOnEmptyValue;
        /// <summary>
        /// Blanks the whole text when a keyword in it finds no value.
        /// </summary>
        public bool HideOnEmptyValue { get { return _hideOnEmptyValue; } set { Set(ref _hideOnEmptyValue, value); } }
    }
}
