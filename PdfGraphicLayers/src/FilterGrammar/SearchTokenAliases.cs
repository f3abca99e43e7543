namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// Keywords as filters are stored, the same in every language. Strings holds the keywords the
    /// user sees.
    /// </summary>
    internal static class SearchTokenAliases
    {
        public const string TypeTokenAlias = "type:";
        public const string AttributeTokenAlias = "attribute:";
        public const string IsSetTokenAlias = "set";
        public const string OrgUnitMeTokenAlias = "me";
        public const string AttributeWhitespaceAlias = " ";
        public const string SeparatorAlias = ",";
        public const string DoubleQuotesAlias = "\"";
        public const string MustNotAlias = "-";
        public const string YearMonthSeparatorAlias = ".";
        public const string MonthDaySeparatorAlias = ".";
    }
}
