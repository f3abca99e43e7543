/*
 * Normalizes slash-separated group paths and compares them by their normalized form.
 */
using System;
using System.Collections.Generic;

namespace PdfGraphicLayers.Models
{
    public static class RuleGroups
    {
        public const char SEPARATOR = '/';

        public static string Normalize(string group)
        {
            // Null, empty or whitespace-only input becomes the empty string.
            if (string.IsNullOrWhiteSpace(group))
            {
                return string.Empty;
            }
            var parts = group.Split(SEPARATOR);
            var trimmed = new List<string>(parts.Length);
            foreach (var p in parts)
            {
                var s = p.Trim();
                // Blank segments are dropped, so " a / /b/ " becomes "a/b".
                if (s.Length > 0)
                {
                    trimmed.Add(s);
                }
            }
            return string.Join(SEPARATOR.ToString(), trimmed);
        }

        public static bool AreEqual(string a, string b)
        {
            // The comparison is ordinal and so case-sensitive: "A/b" and "a/b" differ, while null
            // and "" match.
            return string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
        }
    }
}
