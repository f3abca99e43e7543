using System;
using System.Collections.Generic;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using PdfGraphicLayers.Resources;

namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// A type name after the type keyword. The names gather in the context under this class's
    /// name, so the attributes suggested later are those of the types named.
    /// </summary>
    internal abstract class TypeArgumentToken : ArgumentToken
    {
        public override bool AllowCustomValues => false;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(TypeComma), typeof(TypeArgumentEndToken) };

        protected override void UpdateTokenContext(TokenContext context)
        {
            var types = context[nameof(TypeArgumentToken)].Value as List<string> ?? new List<string>();
            context[nameof(TypeArgumentToken)] = new ContextItem(new List<string>(types) { Value }, null);
            base.UpdateTokenContext(context);
        }
    }

    internal sealed class FilterTypeArgumentToken : TypeArgumentToken
    {
    }

    /// <summary>
    /// Ends an attribute condition.
    /// </summary>
    internal sealed class AttributeArgumentEndToken : EndToken
    {
        public override string Hint => Strings.AttributeArgumentEndTokenHint;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(WhitespaceToken) };
    }

    /// <summary>
    /// String and number attributes are followed by a value typed in.
    /// </summary>
    internal abstract class ValueAttributeNameToken : AttributeNameTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeValueWhitespaceToken) };
    }

    internal sealed class StringAttributeNameToken : ValueAttributeNameToken
    {
    }

    internal sealed class IntegerNumberAttributeNameToken : ValueAttributeNameToken
    {
    }

    internal sealed class FloatNumberAttributeNameToken : ValueAttributeNameToken
    {
    }

    internal sealed class AttributeValueWhitespaceToken : AttributeWhitespaceTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeValueToken) };
    }

    internal sealed class AttributeValueToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeArgumentEndToken) };
    }

    internal sealed class DateAttributeNameToken : AttributeNameTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(DateAttributeWhitespaceToken) };
    }

    /// <summary>
    /// A date is written year, month, day from the largest part, each part optional after the
    /// year, or as a period word (DateTextArgumentToken); several are separated by commas.
    /// </summary>
    internal sealed class DateAttributeWhitespaceToken : AttributeWhitespaceTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(YearToken), typeof(DateTextArgumentToken) };
    }

    internal sealed class DateAttributeComma : AttributeCommaBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(DateAttributeWhitespaceToken) };
    }

    internal sealed class YearToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(YearMonthSeparatorToken), typeof(DateAttributeComma), typeof(AttributeArgumentEndToken) };

        /// <summary>
        /// Whether this year is the condition's first, not one after a comma.
        /// </summary>
        public bool GetIsTopSubgroup() => Context[nameof(YearToken)].Value == null;

        protected override void UpdateTokenContext(TokenContext context)
        {
            context[nameof(YearToken)] = new ContextItem(Value, typeof(AttributeArgumentEndToken));
            base.UpdateTokenContext(context);
        }
    }

    internal sealed class MonthToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(MonthDaySeparatorToken), typeof(DateAttributeComma), typeof(AttributeArgumentEndToken) };
    }

    internal sealed class DayToken : ArgumentToken
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(DateAttributeComma), typeof(AttributeArgumentEndToken) };
    }

    /// <summary>
    /// A period counted from today; the constants are the stored values.
    /// </summary>
    internal sealed class DateTextArgumentToken : ArgumentToken
    {
        public const string Today = "today";
        public const string Yesterday = "yesterday";
        public const string ThisWeek = "thisweek";
        public const string LastWeek = "lastweek";
        public const string ThisMonth = "thismonth";
        public const string LastMonth = "lastmonth";
        public const string ThisYear = "thisyear";
        public const string LastYear = "lastyear";

        public override bool AllowCustomValues => false;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(DateAttributeComma), typeof(AttributeArgumentEndToken) };
    }

    /// <summary>
    /// Matches a state attribute that holds any state.
    /// </summary>
    internal sealed class UserStateAttributeIsSetToken : KeywordToken
    {
        public override string Alias => Strings.IsSetTokenAlias;
        public override string Hint => Strings.IsSetTokenHint;
        public override string SerializationAlias => SearchTokenAliases.IsSetTokenAlias;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeArgumentEndToken) };
    }

    internal sealed class UserStateAttributeComma : AttributeCommaBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(UserStateAttributeWhitespaceToken) };
    }

    internal sealed class OrgUnitAttributeNameToken : AttributeNameTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(OrgUnitAttributeWhitespaceToken) };
    }

    internal sealed class OrgUnitAttributeWhitespaceToken : AttributeWhitespaceTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(OrgUnitAttributeValueToken), typeof(OrgUnitMeArgumentToken) };
    }

    /// <summary>
    /// A person, by id, chosen among the suggestions.
    /// </summary>
    internal sealed class OrgUnitAttributeValueToken : ArgumentToken
    {
        public override bool AllowCustomValues => false;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeArgumentEndToken) };
    }

    /// <summary>
    /// The current user.
    /// </summary>
    internal sealed class OrgUnitMeArgumentToken : ArgumentToken
    {
        public override bool AllowCustomValues => false;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeArgumentEndToken) };
    }

    internal sealed class ElementBookAttributeNameToken : AttributeNameTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(ElementBookAttributeWhitespaceToken) };
    }

    internal sealed class ElementBookAttributeWhitespaceToken : AttributeWhitespaceTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(ElementBookAttributeValueSelectorToken) };
    }

    /// <summary>
    /// Offers the element-book dialog; the elements chosen there become an
    /// ElementBookAttributeValueToken.
    /// </summary>
    internal class ElementBookAttributeValueSelectorToken : ArgumentToken
    {
        public override string Alias => Strings.ElementBookValueSelectorAlias;
        public override string Hint => Strings.ElementBookValueSelectorHint;
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeArgumentEndToken) };
    }

    /// <summary>
    /// Element ids separated by commas.
    /// </summary>
    internal sealed class ElementBookAttributeValueToken : ElementBookAttributeValueSelectorToken
    {
        public override string Alias => Value;
    }
}
