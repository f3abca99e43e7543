// Stand-in for the host theme's search-box grammar: token bases, token context and the expression context base.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;

namespace Ascon.Pilot.Theme.Controls.SearchBox.Grammar
{
    public enum TermOccur
    {
        Must,
        MustNot
    }

    public sealed class ContextItem
    {
        public static readonly ContextItem Empty = new ContextItem(null, null);

        public ContextItem(object value, Type scope)
        {
            Value = value;
            Scope = scope;
        }

        public object Value { get; }
        /// <summary>
        /// The kind of token the item is meant for; null when it serves the rest of the expression.
        /// </summary>
        public Type Scope { get; }
    }

    /// <summary>
    /// What the tokens read so far tell the ones that follow (types named, attribute, exclusion).
    /// </summary>
    public sealed class TokenContext
    {
        private readonly Dictionary<string, ContextItem> _items = new Dictionary<string, ContextItem>();

        /// <summary>
        /// A missing key reads as an item with a null value.
        /// </summary>
        public ContextItem this[string key]
        {
            get { return _items.TryGetValue(key, out var item) ? item : ContextItem.Empty; }
            set { _items[key] = value; }
        }
    }

    public interface IToken
    {
        string Alias { get; }
        string SerializationAlias { get; }
        string Hint { get; }
        bool IsTerminal { get; }
        TokenContext Context { get; }
    }

    public interface IArgumentToken : IToken
    {
        string Value { get; }
        bool AllowCustomValues { get; }
        string InvalidValueMessage { get; }
        IArgumentToken Parse(string expressionString, ISearchExpressionContext items);
    }

    public abstract class TokenBase : IToken
    {
        /// <summary>
        /// The keyword as the user's language writes it.
        /// </summary>
        public abstract string Alias { get; }
        /// <summary>
        /// The keyword as stored, the same in every language.
        /// </summary>
        public abstract string SerializationAlias { get; }
        public abstract string Hint { get; }
        /// <summary>
        /// Whether an expression may end on this token.
        /// </summary>
        public virtual bool IsTerminal => true;
        public TokenContext Context { get; set; } = new TokenContext();
        /// <summary>
        /// Kinds of token that may follow; a base type admits all its grammar's kinds.
        /// </summary>
        protected internal abstract List<Type> ValidNextTypes { get; }

        protected internal virtual void UpdateTokenContext(TokenContext context)
        {
        }

        public override string ToString() => Alias;
    }

    public abstract class KeywordToken : TokenBase
    {
    }

    public abstract class WhitespaceTokenBase : KeywordToken
    {
    }

    public abstract class ArgumentTokenBase : TokenBase, IArgumentToken
    {
        public string Value { get; set; } = string.Empty;
        public override string Alias => Value;
        public override string SerializationAlias => Value;
        public override string Hint => string.Empty;
        public virtual bool AllowCustomValues => true;
        public abstract string InvalidValueMessage { get; }

        /// <summary>
        /// A token of the same kind and context holding the argument text.
        /// </summary>
        public virtual IArgumentToken Parse(string expressionString, ISearchExpressionContext items)
        {
            var token = (ArgumentTokenBase)MemberwiseClone();
            token.Value = expressionString ?? string.Empty;
            return token;
        }

        /// <summary>
        /// A value matching no suggestion passes only where custom values are allowed.
        /// </summary>
        protected internal virtual bool ValidateAttributeValue(IPresetItem argumentValue)
            => argumentValue != null ? argumentValue.IsValid : AllowCustomValues;
    }

    /// <summary>
    /// An attribute named by its title; the attribute's own name comes from the suggestion
    /// chosen.
    /// </summary>
    public abstract class AttributeNameTokenBase : ArgumentTokenBase
    {
        public const string ATTRIBUTE_TITLE = "AttributeTitle";

        public string AttributeName { get; private set; }
        public override bool AllowCustomValues => false;
        public override string InvalidValueMessage => string.Format("Атрибут «{0}» не найден", Value);

        public override IArgumentToken Parse(string expressionString, ISearchExpressionContext items)
        {
            var token = (AttributeNameTokenBase)base.Parse(expressionString, items);
            token.AttributeName = items?.GetPresetItems(token).FirstOrDefault(x => x.Value == token.Value)?.Description ?? token.Value;
            return token;
        }

        protected internal override void UpdateTokenContext(TokenContext context)
        {
            context[nameof(AttributeNameTokenBase)] = new ContextItem(AttributeName ?? Value, null);
            context[ATTRIBUTE_TITLE] = new ContextItem(Value, null);
        }
    }

    /// <summary>
    /// An expression read by the search box; ToString writes it back.
    /// </summary>
    public interface ISearchExpression
    {
    }

    public sealed class SearchExpression : ISearchExpression
    {
        private readonly string _text;

        public SearchExpression(string text)
        {
            _text = text ?? string.Empty;
        }

        public override string ToString() => _text;
    }

    public interface ISearchExpressionFactory
    {
        /// <summary>
        /// Kinds of token an expression may start with.
        /// </summary>
        IReadOnlyList<Type> StartTokenTypes { get; }
        /// <summary>
        /// Every concrete kind of token of the grammar.
        /// </summary>
        IReadOnlyList<Type> TokenTypes { get; }
    }

    public interface ISearchExpressionContext
    {
        ISearchExpressionFactory SearchExpressionFactory { get; }
        ISearchExpressionContext InvariantCultureContext { get; }
        bool IsInvariantCulture { get; }
        IEnumerable<IPresetItem> GetPresetItems(IToken target);
        IList<IToken> ValidateNextTokens(ISearchExpression expression, IToken token, IList<IToken> nextTokens);
    }

    public abstract class SearchExpressionContextBase : ISearchExpressionContext
    {
        /// <summary>
        /// Joins a parent type id and the parent's attribute name in an inherited attribute's name.
        /// </summary>
        protected const string INHERITED_ATTRIBUTE_SEPARATOR = "~";

        public abstract ISearchExpressionFactory SearchExpressionFactory { get; }
        public abstract ISearchExpressionContext InvariantCultureContext { get; }
        public abstract bool IsInvariantCulture { get; }
        public abstract IEnumerable<IPresetItem> GetPresetItems(IToken target);

        public virtual IList<IToken> ValidateNextTokens(ISearchExpression expression, IToken token, IList<IToken> nextTokens)
            => nextTokens;

        /// <summary>
        /// The stored (invariant) expression in the user's language. The text is passed through
        /// as it is until the grammar is read.
        /// </summary>
        public ISearchExpression ToLocalizedExpression(string invariantExpression)
            => new SearchExpression(invariantExpression);
    }
}
