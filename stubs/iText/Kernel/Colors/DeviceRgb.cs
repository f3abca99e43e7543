// Stand-in for iText 7's colours (iText.Kernel.Colors): Color and DeviceRgb.
namespace iText.Kernel.Colors
{
    public class Color
    {
        private readonly float[] _values;

        protected Color(float[] values) { _values = values; }

        /// <summary>The components, each from 0 to 1.</summary>
        public float[] GetColorValue() => _values;
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(float r, float g, float b) : base(new[] { r, g, b }) { }
    }
}
