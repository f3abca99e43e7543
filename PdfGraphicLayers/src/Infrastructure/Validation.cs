/*
 * ValidationRule classes for WPF bindings that check text before it reaches view-model properties.
 * They cover required text, page ranges via PagesRangeParser, comma-separated coordinate pairs and
 * '#AARRGGBB' colours. Only the required and page rules give an error message; the other rules
 * fail with null error content.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using PdfTool;

namespace PdfGraphicLayers.Infrastructure
{
    public sealed class NotEmptyValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Non-string values count as empty.
            var s = value as string;
            if (string.IsNullOrWhiteSpace(s))
                return new ValidationResult(false, "Required");
            return ValidationResult.ValidResult;
        }
    }

    public sealed class PagesValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var s = value as string ?? string.Empty;
            try
            {
                // Any exception from the parser marks the input invalid, and its message becomes
                // the shown error.
                PagesRangeParser.ValidateSyntax(s);
                return ValidationResult.ValidResult;
            }
            catch (Exception ex)
            {
                return new ValidationResult(false, ex.Message);
            }
        }
    }

    public sealed class PointsListValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var s = value as string ?? string.Empty;
            if (string.IsNullOrWhiteSpace(s))
                return new ValidationResult(false, null);

            // Empty entries are dropped: '10, 20,,30,40' yields four tokens and passes, while
            // '1,2,3' fails the even-count check.
            var tokens = s.Split(',').Select(t => (t ?? string.Empty).Trim()).Where(t => t.Length > 0).ToArray();
            if (tokens.Length == 0) return new ValidationResult(false, null);
            if (tokens.Length % 2 != 0) return new ValidationResult(false, null);

            for (int i = 0; i < tokens.Length; i++)
            {
                // Parses with the invariant culture, so '1.5' is a number and a comma can only be
                // a separator.
                if (!double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return new ValidationResult(false, null);
            }
            return ValidationResult.ValidResult;
        }
    }

    // === AARRGGBB ===
    public sealed class ColorAarrggbbValidationRule : ValidationRule
    {
        /// <summary>
        /// Requires the leading '#' and exactly eight hex digits, so 'FF000000' fails here although
        /// AarrggbbToBrushConverter accepts it.
        /// </summary>
        private static readonly Regex Regex =
            new Regex("^#[0-9a-fA-F]{8}$", RegexOptions.Compiled);

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var s = value as string ?? string.Empty;
            if (string.IsNullOrWhiteSpace(s))
                return new ValidationResult(false, null);

            if (Regex.IsMatch(s))
                return ValidationResult.ValidResult;

            return new ValidationResult(false, null);
        }
    }
}
