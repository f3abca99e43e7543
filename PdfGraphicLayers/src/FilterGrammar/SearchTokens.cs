/*
 * Part of the search-box filter grammar for attribute conditions. Each token class lists in
 * ValidNextTypes the token types that may follow it. The chain runs from the attribute keyword,
 * through a whitespace token, to an attribute-name token. For user states it continues through
 * another whitespace token to a value or is-set token, then to an end or comma token. Displayed
 * Alias and Hint text comes from localized Strings, while SerializationAlias comes from
 * SearchTokenAliases.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using PdfGraphicLayers.Resources;

namespace PdfGraphicLayers.FilterGrammar
{
    /// <summary>
    /// Keyword that opens an attribute condition; only AttributeNameWhitespaceToken may follow it.
    /// </summary>
    internal abstract class AttributeToken : KeywordToken
    {
        public override string Alias
        {
            get { return Strings.AttributeTokenAlias; }
        }

        public override string Hint
        {
            get { return Strings.AttributeTokenAliasHint; }
        }

        public override string SerializationAlias
        {
            get { return SearchTokenAliases.AttributeTokenAlias; }
        }

        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(AttributeNameWhitespaceToken) };
    }

    internal abstract class AttributeNameWhitespaceToken : NonTerminalWhitespaceToken
    {
        /// <summary>
        /// Seven attribute-name kinds may follow this whitespace; a name type left out of this list
        /// cannot be reached after the attribute keyword.
        /// </summary>
        protected override List<Type> ValidNextTypes { get; } = new List<Type>
        {
            typeof (StringAttributeNameToken),
            typeof (DateAttributeNameToken),
            typeof (IntegerNumberAttributeNameToken),
            typeof (FloatNumberAttributeNameToken),
            typeof (UserStateAttributeNameToken),
            typeof (OrgUnitAttributeNameToken),
            typeof (ElementBookAttributeNameToken)
        };
    }

    internal abstract class AttributeWhitespaceTokenBase : NonTerminalWhitespaceToken
    {
        public override string Alias
        {
            get { return SearchTokenAliases.AttributeWhitespaceAlias; }
        }
    }

    internal abstract class AttributeCommaBase : CommaToken
    {
        public override string Hint
        {
            get { return Strings.AttributeCommaTokenHint; }
        }
    }

    internal class UserStateAttributeNameToken : AttributeNameTokenBase
    {
        protected override List<Type> ValidNextTypes { get; } = new List<Type> { typeof(UserStateAttributeWhitespaceToken) };
    }

    /// <summary>
    /// Whitespace after a user-state name; either a concrete state value or an is-set token may
    /// follow it.
    /// </summary>
    internal class UserStateAttributeWhitespaceToken : NonTerminalWhitespaceToken
    {
        public override string Alias
        {
            get { return SearchTokenAliases.AttributeWhitespaceAlias; }
        }

        protected override List<Type> ValidNextTypes { get; } = new List<Type>
        {
            typeof(UserStateAttributeValueToken),
            typeof(UserStateAttributeIsSetToken)
        };
    }

    internal class UserStateAttributeValueToken : ArgumentToken
    {
        /// <summary>
        /// Reports that custom values are not allowed; the error text formats
        /// Strings.StateArgumentTokenError with the entered Value.
        /// </summary>
        public override bool AllowCustomValues => false;

        public override string InvalidValueMessage => string.Format(Strings.StateArgumentTokenError, Value);

        protected override List<Type> ValidNextTypes { get; } = new List<Type>
        {
            typeof(AttributeArgumentEndToken),
            typeof(UserStateAttributeComma)
        };
    }
}
