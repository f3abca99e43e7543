namespace PdfGraphicLayers.Models
{
    /// <summary>
    /// Fixed-length number arrays as the specs keep them: points [x, y] and boxes [x, y, w, h]. A
    /// missing or short array takes the defaults for the numbers it lacks.
    /// </summary>
    public static class SpecArrays
    {
        /// <summary>
        /// An array of the right length is returned as it is, so Set sees no change for it.
        /// </summary>
        public static double[] Normalize2(double[] value, double d0 = 0, double d1 = 0) => Normalize(value, new[] { d0, d1 });

        public static double[] Normalize4(double[] value, double d0, double d1, double d2, double d3) => Normalize(value, new[] { d0, d1, d2, d3 });

        public static double Get2(double[] value, int index, double fallback = 0) => Get(value, index, fallback);

        public static double Get4(double[] value, int index, double fallback = 0) => Get(value, index, fallback);

        /// <summary>
        /// A new array with one number replaced, or the same instance when it already holds that
        /// number, so setters can skip an edit that changes nothing.
        /// </summary>
        public static double[] With2(double[] value, int index, double number, double d0 = 0, double d1 = 0) => With(value, index, number, new[] { d0, d1 });

        public static double[] With4(double[] value, int index, double number, double d0, double d1, double d2, double d3) => With(value, index, number, new[] { d0, d1, d2, d3 });

        private static double[] Normalize(double[] value, double[] defaults)
        {
            if (value != null && value.Length == defaults.Length)
            {
                return value;
            }
            for (var i = 0; value != null && i < value.Length && i < defaults.Length; i++)
            {
                defaults[i] = value[i];
            }
            return defaults;
        }

        private static double Get(double[] value, int index, double fallback)
        {
            return value != null && index >= 0 && index < value.Length ? value[index] : fallback;
        }

        private static double[] With(double[] value, int index, double number, double[] defaults)
        {
            var result = Normalize(value, defaults);
            if (ReferenceEquals(result, value))
            {
                // Equals, unlike ==, takes NaN as equal to NaN.
                if (value[index].Equals(number))
                {
                    return value;
                }
                result = (double[])value.Clone();
            }
            result[index] = number;
            return result;
        }
    }
}
