/*
 * Defines the token set of the rule-filter grammar. The factory exposes two lists: the token types
 * that may open an expression, and every concrete token type. The classes below derive this
 * grammar's own tokens from the library's generic ones. The space between terms leads back to any
 * term start, and a minus leads to any term start except another minus, so both reuse the start
 * list. Editing TermStartTypes therefore changes what may open an expression, what may follow a
 * space and what may follow a minus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;

namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// The rule-filter grammar: terms (phrases, quoted phrases, type lists, attribute conditions),
    /// each of which may be excluded, separated by spaces.
    /// </summary>
    internal sealed class FilterSearchExpressionFactory : ISearchExpressionFactory
    {
        /// <summary>
        /// Holds library base types, not the Filter-prefixed classes that AllTokenTypes lists. It
        /// is one mutable List, and StartTokenTypes and FilterWhitespaceToken return it by
        /// reference. FilterMustNotToken makes a filtered copy of it as each instance is built.
        /// </summary>
        internal static readonly List<Type> TermStartTypes = new List<Type>
        {
            typeof(SearchPhraseToken), typeof(StartQuotedSearchPhraseToken), typeof(MustNotToken), typeof(TypeToken), typeof(AttributeToken)
        };

        // Listed by hand: enumerating the assembly's types would load the WPF view too.
        private static readonly Type[] AllTokenTypes =
        {
            typeof(FilterWhitespaceToken), typeof(FilterSearchPhraseToken), typeof(FilterStartQuotedSearchPhraseToken),
            typeof(FilterQuotedSearchPhraseToken), typeof(FilterEndQuotedSearchPhraseToken), typeof(FilterMustNotToken),
            typeof(FilterTypeToken), typeof(FilterTypeWhitespaceToken), typeof(FilterTypeArgumentToken), typeof(FilterTypeComma),
            typeof(FilterTypeArgumentEndToken), typeof(FilterAttributeToken), typeof(FilterAttributeNameWhitespaceToken),
            typeof(StringAttributeNameToken), typeof(IntegerNumberAttributeNameToken), typeof(FloatNumberAttributeNameToken),
            typeof(AttributeValueWhitespaceToken), typeof(AttributeValueToken),
            typeof(DateAttributeNameToken), typeof(DateAttributeWhitespaceToken), typeof(YearToken), typeof(YearMonthSeparatorToken),
            typeof(MonthToken), typeof(MonthDaySeparatorToken), typeof(DayToken), typeof(DateTextArgumentToken), typeof(DateAttributeComma),
            typeof(UserStateAttributeNameToken), typeof(UserStateAttributeWhitespaceToken), typeof(UserStateAttributeValueToken),
            typeof(UserStateAttributeIsSetToken), typeof(UserStateAttributeComma),
            typeof(OrgUnitAttributeNameToken), typeof(OrgUnitAttributeWhitespaceToken), typeof(OrgUnitAttributeValueToken), typeof(OrgUnitMeArgumentToken),
            typeof(ElementBookAttributeNameToken), typeof(ElementBookAttributeWhitespaceToken),
            typeof(ElementBookAttributeValueSelectorToken), typeof(ElementBookAttributeValueToken),
            typeof(AttributeArgumentEndToken)
        };

        /// <summary>
        /// Both properties return the static arrays and lists themselves, so every factory instance
        /// exposes the same objects.
        /// </summary>
        public IReadOnlyList<Type> StartTokenTypes => TermStartTypes;
        public IReadOnlyList<Type> TokenTypes => AllTokenTypes;
    }

    /// <summary>
    /// The space between terms.
    /// </summary>
    internal sealed class FilterWhitespaceToken : WhitespaceToken
    {
        /// <summary>
        /// Returns the shared start list on every read, so after a space any term may begin, a
        /// minus included.
        /// </summary>
        protected override List<Type> ValidNextTypes => FilterSearchExpressionFactory.TermStartTypes;
    }

    internal sealed class FilterMustNotToken : MustNotToken
    {
        /// <summary>
        /// Drops MustNotToken so that a minus cannot follow a minus, while every other term start
        /// stays allowed; with the stored keywords, "-type:" and "-word" parse but "--word" does
        /// not.
        /// </summary>
        protected override List<Type> ValidNextTypes { get; } = FilterSearchExpressionFactory.TermStartTypes.Where(x => x != typeof(MustNotToken)).ToList();
    }

    /// <summary>
    /// These subclasses add nothing to their bases; they give this grammar concrete types of its
    /// own, which AllTokenTypes lists.
    /// </summary>
    internal sealed class FilterSearchPhraseToken : SearchPhraseToken
    {
    }

    internal sealed class FilterStartQuotedSearchPhraseToken : StartQuotedSearchPhraseToken
    {
    }

    internal sealed class FilterQuotedSearchPhraseToken : QuotedSearchPhraseToken
    {
    }

    internal sealed class FilterEndQuotedSearchPhraseToken : EndQuotedSearchPhraseToken
    {
    }

    internal sealed class FilterTypeToken : TypeToken
    {
    }

    internal sealed class FilterTypeWhitespaceToken : TypeWhitespaceToken
    {
    }

    internal sealed class FilterTypeComma : TypeComma
    {
    }

    internal sealed class FilterTypeArgumentEndToken : TypeArgumentEndToken
    {
    }

    internal sealed class FilterAttributeToken : AttributeToken
    {
    }

    internal sealed class FilterAttributeNameWhitespaceToken : AttributeNameWhitespaceToken
    {
    }
}
