/*
 * WPF value converters and a markup extension used by the views. Colour strings become brushes,
 * Base64 text becomes a decoded bitmap, and RuleDataSource values drive Visibility. Enum values
 * bind to radio-style booleans and to localized labels looked up in Strings.ResourceManager. Bad
 * colour or image input yields a fallback (InvalidBrush or null) rather than an exception.
 * EnumEqualsConverter.ConvertBack can throw from Enum.Parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ascon.Pilot.Theme.Tools;
using PdfGraphicLayers.Models;
using PdfGraphicLayers.Resources;

namespace PdfGraphicLayers.Infrastructure
{
    public sealed class AarrggbbToBrushConverter : IValueConverter
    {
        public Brush InvalidBrush { get; set; } = Brushes.Transparent;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string or blank input gives InvalidBrush; the '#' is added when missing, so
            // 'FF000000' and '#FF000000' both become '#FF000000'.
            var s = (value as string)?.Trim();
            if (string.IsNullOrEmpty(s)) return InvalidBrush;

            // Поддержка "#AARRGGBB" и "AARRGGBB"
            if (!s.StartsWith("#", StringComparison.Ordinal))
                s = "#" + s;

            // Only the eight-digit alpha form passes: '#FF0000' (length 7) and '#F00' (length 4)
            // are rejected here even though ColorConverter could parse them.
            if (s.Length != 9) return InvalidBrush;

            try
            {
                var color = (Color)ColorConverter.ConvertFromString(s);
                return new SolidColorBrush(color);
            }
            catch
            {
                // A nine-character string with non-hex digits makes ConvertFromString throw, which
                // also ends in InvalidBrush.
                return InvalidBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing; // только View
    }

    public sealed class Base64ToImageSourceConverter : IValueConverter
    {
        /// <summary>Ограничение декодирования по высоте (пиксели). 0 = не ограничивать.</summary>
        public int DecodePixelHeight { get; set; } = 120;

        public object Convert(object value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            var b64 = value as string;

            if (string.IsNullOrWhiteSpace(b64)) return null;

            try
            {
                var bytes = System.Convert.FromBase64String(b64);
                using (var ms = new MemoryStream(bytes))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which lets the using block
                    // dispose the MemoryStream before the bitmap is shown.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    if (DecodePixelHeight > 0) bmp.DecodePixelHeight = DecodePixelHeight;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
                // Malformed Base64 or undecodable image bytes end here, so the binding shows no
                // image.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            throw new NotSupportedException();
        }
    }

    internal class IsDocumentDataSourceToVisibilityConverter : BaseValueConverter
    {
        protected override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible only for RuleDataSource.document; null or any other value collapses the
            // element.
            if (value is RuleDataSource dataSource)
            {
                if (dataSource == RuleDataSource.document)
                {
                    return Visibility.Visible;
                }
            }
            return Visibility.Collapsed;
        }
    }

    internal class IsSignatureDataSourceToVisibilityConverter : BaseValueConverter
    {
        protected override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RuleDataSource dataSource)
            {
                if (dataSource == RuleDataSource.signature)
                {
                    return Visibility.Visible;
                }
            }
            return Visibility.Collapsed;
        }
    }

    public sealed class EnumEqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares names as text, case-insensitively, so value qr matches parameter 'QR'; null
            // on either side gives false.
            if (value == null || parameter == null) return false;
            return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unchecked or non-bool value leaves the source untouched, so clearing one option
            // of a group does not overwrite the value chosen through another.
            if (!(value is bool b) || !b) return Binding.DoNothing;
            if (parameter == null) return Binding.DoNothing;

            Type t = targetType;
            // A target such as BarcodeKind? is unwrapped to BarcodeKind so that Enum.Parse
            // receives an enum type.
            Type u = Nullable.GetUnderlyingType(t);
            if (u != null) t = u;

            // Enum.Parse here ignores case, as Convert does, and throws when parameter is not a member name.
            return Enum.Parse(t, parameter.ToString(), true);
        }
    }

    public sealed class EnumToLocalizedStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;
            var scope = parameter as string;
            // With parameter 'Kind' and value qr the key is 'Kind_qr'; without a parameter the key
            // is just 'qr'.
            var key = string.IsNullOrWhiteSpace(scope) ? value.ToString() : scope + "_" + (value?.ToString() ?? "");
            var str = Strings.ResourceManager.GetString(key, culture);
            // A missing or empty resource falls back to the raw enum name.
            return string.IsNullOrEmpty(str) ? value.ToString() : str;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    [MarkupExtensionReturnType(typeof(string))]
    public sealed class LocExtension : MarkupExtension
    {
        public string Key { get; set; }
        public LocExtension() { }
        public LocExtension(string key) { Key = key; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // A blank key gives an empty string; otherwise the key is looked up for the current UI
            // culture, and a missing resource shows the key itself.
            if (string.IsNullOrWhiteSpace(Key)) return string.Empty;
            var str = Strings.ResourceManager.GetString(Key, CultureInfo.CurrentUICulture);
            return str ?? Key;
        }
    }
}
