/*
 * Defines the keyword, whitespace, comma, argument and end tokens of a search-filter grammar, each
 * giving its typed text (Alias), its stored text (SerializationAlias) and a hint. ValidNextTypes
 * limits which token types may follow, so the classes form chains: a year-month separator leads to
 * a month, a month-day separator to a day, an opening quote to a quoted phrase and then a closing
 * quote, and a type keyword to type whitespace and then a type argument. MustNotToken also writes
 * a term occurrence into the shared token context for whitespace tokens to read.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;
using PdfGraphicLayers.Resources;

namespace PdfGraphicLayers.FilterGrammar
{
    internal class YearMonthSeparatorToken : KeywordToken
    {
        public override string Alias => SearchTokenAliases.YearMonthSeparatorAlias;
        public override string Hint => Strings.DateYearMonthSeparatorTokenHint;
        public override string SerializationAlias => Alias;
        /// <summary>
        /// Expression-bodied, so each read builds a new list; the properties declared with { get; }
        /// = below build theirs once per instance.
        /// </summary>
        protected override List<Type> ValidNextTypes => new List<Type>() { typeof(MonthToken) };
    }

    internal class MonthDaySeparatorToken : KeywordToken
    {
        public override string Alias => SearchTokenAliases.MonthDaySeparatorAlias;
        public override string Hint => Strings.DateMonthDaySeparatorTokenHint;
        public override string SerializationAlias => Alias;
        protected override List<Type> ValidNextTypes => new List<Type>() { typeof(DayToken) };
    }

    internal abstract class WhitespaceToken : WhitespaceTokenBase
    {
        /// <summary>
        /// Context key under which MustNotToken stores its TermOccur value.
        /// </summary>
        public const string TERM_OCCUR = "TermOccur";

        public override string Alias => " ";
        public override string Hint => String.Empty;
        public override string SerializationAlias => Alias;
    }

    abstract class NonTerminalWhitespaceToken : WhitespaceToken
    {
        /// <summary>
        /// Sealed, so no derived whitespace token can become terminal.
        /// </summary>
        public sealed override bool IsTerminal => false;
    }

    internal abstract class CommaToken : KeywordToken
    {
        public override string Alias => SearchTokenAliases.SeparatorAlias;
        public override string SerializationAlias => Alias;
    }

    public abstract class ArgumentToken : ArgumentTokenBase
    {
        /// <summary>
        /// The rejected Value is inserted into the localized format string.
        /// </summary>
        public override string InvalidValueMessage => String.Format(Strings.SearchArgumentTokenGeneralErrorFormatString, Value);
    }

    abstract class SearchPhraseToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes => new List<Type>() { typeof(WhitespaceToken) };

        /// <summary>
        /// The cast requires the base parse to return a SearchPhraseToken; any other type raises
        /// InvalidCastException.
        /// </summary>
        public override IArgumentToken
            Parse(string expressionString, ISearchExpressionContext items)
        { return (SearchPhraseToken)base.Parse(expressionString, items); }

        /// <summary>
        /// Adds to the base check: a null value, or one whose DisplayValue is null or "", is
        /// rejected. Because of &amp;&amp;, the base check runs first and receives the value even
        /// when it is null.
        /// </summary>
        protected override bool ValidateAttributeValue(IPresetItem argumentValue)
            => base.ValidateAttributeValue(argumentValue) && !String.IsNullOrEmpty(argumentValue?.DisplayValue);
    }

    abstract class StartQuotedSearchPhraseToken : KeywordToken
    {
        public override bool IsTerminal => false;
        public override string Alias => SearchTokenAliases.DoubleQuotesAlias;
        public override string SerializationAlias => Alias;
        public override string Hint { get; } = Strings.StartSearchPhraseTokenHint;
        protected override List<Type> ValidNextTypes { get; } = new List<Type>() { typeof(QuotedSearchPhraseToken) };
    }

    abstract class QuotedSearchPhraseToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type>() { typeof(EndQuotedSearchPhraseToken) };
    }

    abstract class EndQuotedSearchPhraseToken : KeywordToken
    {
        public override string Alias => SearchTokenAliases.DoubleQuotesAlias;
        public override string SerializationAlias => Alias;
        public override string Hint => Strings.EndSearchPhraseTokenHint;
        protected override List<Type> ValidNextTypes { get; } = new List<Type>() { typeof(WhitespaceToken) };
    }


    public abstract class MustNotToken : KeywordToken
    {
        public override string Alias => SearchTokenAliases.MustNotAlias;
        public override string Hint => Strings.MustNotHint;
        public override string SerializationAlias => Alias;

        protected override void UpdateTokenContext(TokenContext context)
        {
            // Stored before the base update runs, so that update already sees the entry; any
            // earlier value under the same key is replaced.
            context[WhitespaceToken.TERM_OCCUR] = new ContextItem(TermOccur.MustNot, typeof(WhitespaceToken));
            base.UpdateTokenContext(context);
        }
    }

    public abstract class EndToken : KeywordToken
    {
        public override string Alias => ";";
        public override string SerializationAlias => Alias;
    }

    abstract class TypeToken : KeywordToken
    {
        /// <summary>
        /// The typed keyword is localized, while SerializationAlias below uses the fixed alias, so
        /// the text shown and the text stored can differ.
        /// </summary>
        public override string Alias => Strings.TypeTokenAlias;
        public override string Hint => Strings.TypeTokenAliasHint;

        public override string SerializationAlias => SearchTokenAliases.TypeTokenAlias;
        protected override List<Type> ValidNextTypes { get; } = new List<Type>() { typeof(TypeWhitespaceToken) };
    }

    abstract class TypeWhitespaceToken : NonTerminalWhitespaceToken
    {
        /// <summary>
        /// Completes the type chain: TypeToken, then TypeWhitespaceToken, then TypeArgumentToken.
        /// </summary>
        protected override List<Type> ValidNextTypes { get; } = new List<Type>() { typeof(TypeArgumentToken) };
    }

    abstract class TypeComma : CommaToken
    {
        /// <summary>
        /// After a comma the grammar again expects TypeWhitespaceToken, and through it another
        /// TypeArgumentToken.
        /// </summary>
        protected override List<Type> ValidNextTypes => new List<Type>() { typeof(TypeWhitespaceToken) };
        public override string Hint => Strings.TypeCommaTokenHint;
    }
    abstract class TypeArgumentEndToken : EndToken
    {
        /// <summary>
        /// The ";" end token returns the grammar to general whitespace.
        /// </summary>
        protected override List<Type> ValidNextTypes => new List<Type>() { typeof(WhitespaceToken) };
        public override string Hint => Strings.TypeArgumentEndTokenHint;
    }
}
