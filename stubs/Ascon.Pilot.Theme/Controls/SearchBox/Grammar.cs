// Stand-in for the host theme's search-box grammar: token bases, token context and the expression context base.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;

namespace Ascon.Pilot.Theme.Controls.SearchBox.Grammar
{
    public enum TermOccur
    {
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

        /// <summary>
        /// The context after the token: the items meant for its kind end with it, then it writes its own.
        /// </summary>
        internal TokenContext After(TokenBase token)
        {
            var next = new TokenContext();
            foreach (var item in _items.Where(x => x.Value.Scope == null || !SearchExpressionParser.Admits(x.Value.Scope, token.GetType())))
            {
                next._items.Add(item.Key, item.Value);
            }
            token.UpdateTokenContext(next);
            return next;
        }
    }

    public interface IToken
    {
        string Alias { get; }
        bool IsTerminal { get; }
    }

    public interface IArgumentToken : IToken
    {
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
        /// Kinds of token that may follow; an abstract kind admits the grammar's kinds derived straight from it.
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
        IReadOnlyList<IToken> Tokens { get; }
    }

    public sealed class SearchExpression : ISearchExpression
    {
        private readonly string _text;

        public SearchExpression(string text)
        {
            _text = text ?? string.Empty;
            Tokens = Array.Empty<IToken>();
        }

        /// <summary>
        /// The tokens written with their aliases in the user's language.
        /// </summary>
        public SearchExpression(IReadOnlyList<IToken> tokens)
        {
            Tokens = tokens;
            _text = string.Concat(tokens.Select(x => x.Alias));
        }

        public IReadOnlyList<IToken> Tokens { get; }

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
        /// The stored (invariant) expression in the user's language. A text the grammar does not
        /// read is passed on as it is, for the search to report.
        /// </summary>
        public ISearchExpression ToLocalizedExpression(string invariantExpression)
        {
            var tokens = SearchExpressionParser.Parse(InvariantCultureContext, invariantExpression);
            return tokens != null ? new SearchExpression(tokens) : new SearchExpression(invariantExpression);
        }

        /// <summary>
        /// Reads an expression written in this context's language; null when it does not follow
        /// the grammar.
        /// </summary>
        public ISearchExpression Parse(string expression)
        {
            var tokens = SearchExpressionParser.Parse(this, expression);
            return tokens != null ? new SearchExpression(tokens) : null;
        }
    }
}
