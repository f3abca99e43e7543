// Stand-in for the host theme's value-converter base.
using System;
using System.Globalization;
using System.Windows.Data;

namespace Ascon.Pilot.Theme.Tools
{
    /// <summary>
    /// One-way converter: derived classes write Convert only.
    /// </summary>
    public abstract class BaseValueConverter : IValueConverter
    {
        protected abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => Convert(value, targetType, parameter, culture);

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
