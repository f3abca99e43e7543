// Stand-in for the host theme's search-box parser: reads an expression into tokens by its grammar.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.Theme.Controls.SearchBox.PresetItems;

namespace Ascon.Pilot.Theme.Controls.SearchBox.Grammar
{
    /// <summary>
    /// Reads the text from the factory's start tokens, each token admitting its ValidNextTypes:
    /// keywords by their alias in the context's language, argument values up to the next token.
    /// Where readings compete, keywords and suggested values go before typed-in values and short
    /// values before long ones (a suggested title may hold spaces); the first reading that uses up
    /// the text and ends on a terminal token is taken.
    /// </summary>
    internal sealed class SearchExpressionParser
    {
        private readonly ISearchExpressionContext _context;
        private readonly IReadOnlyList<Type> _kinds;
        private readonly string _text;
        private readonly List<IToken> _tokens = new List<IToken>();

        private SearchExpressionParser(ISearchExpressionContext context, string text)
        {
            _context = context;
            _kinds = context.SearchExpressionFactory.TokenTypes;
            _text = text;
        }

        /// <summary>
        /// The tokens read, or null when the text does not follow the grammar.
        /// </summary>
        public static IReadOnlyList<IToken> Parse(ISearchExpressionContext context, string text)
        {
            var parser = new SearchExpressionParser(context, text ?? string.Empty);
            return parser.Read(0, context.SearchExpressionFactory.StartTokenTypes, new TokenContext()) ? parser._tokens : null;
        }

        /// <summary>
        /// An abstract kind stands for the grammar's kinds derived straight from it, so a kind
        /// listed by its base is not taken for a cousin sharing a farther base.
        /// </summary>
        internal static bool Admits(Type listed, Type kind) => kind == listed || kind.BaseType == listed;

        private bool Read(int position, IEnumerable<Type> validTypes, TokenContext context)
        {
            if (position == _text.Length)
            {
                return _tokens.Count == 0 || _tokens[_tokens.Count - 1].IsTerminal;
            }
            foreach (var (token, end) in Readings(position, validTypes, context))
            {
                _tokens.Add(token);
                if (Read(end, token.ValidNextTypes, context.After(token)))
                {
                    return true;
                }
                _tokens.RemoveAt(_tokens.Count - 1);
            }
            return false;
        }

        private IEnumerable<(TokenBase Token, int End)> Readings(int position, IEnumerable<Type> validTypes, TokenContext context)
        {
            var candidates = _context.ValidateNextTokens(new SearchExpression(_tokens.ToList()), _tokens.LastOrDefault(), Create(validTypes, context));
            var readings = new List<(TokenBase Token, int End, bool TypedIn)>();
            foreach (var candidate in candidates.OfType<TokenBase>())
            {
                if (candidate is ArgumentTokenBase argument)
                {
                    var first = true;
                    foreach (var end in ValueEnds(position, argument))
                    {
                        var value = _text.Substring(position, end - position);
                        var token = (ArgumentTokenBase)argument.Parse(value, _context);
                        // A token whose alias is not its value (a selector) is not what was written.
                        if (token.Alias != value)
                        {
                            continue;
                        }
                        var suggestion = _context.GetPresetItems(token).FirstOrDefault(x => x.Value == value);
                        // A typed-in value ends at the first token that may follow; only a suggested
                        // one reaches farther.
                        if ((suggestion != null || first) && token.ValidateAttributeValue(suggestion ?? new PresetItem(value, value, null, null, token.AllowCustomValues)))
                        {
                            readings.Add((token, end, suggestion == null));
                        }
                        first = false;
                    }
                }
                else if (StartsWith(position, KeywordAlias(candidate)))
                {
                    readings.Add((candidate, position + KeywordAlias(candidate).Length, false));
                }
            }
            return readings.OrderBy(x => x.TypedIn).Select(x => (x.Token, x.End));
        }

        private IList<IToken> Create(IEnumerable<Type> validTypes, TokenContext context)
        {
            return validTypes.SelectMany(t => _kinds.Where(k => Admits(t, k))).Distinct()
                             .Select(k => (IToken)NewToken(k, context)).ToList();
        }

        private static TokenBase NewToken(Type kind, TokenContext context)
        {
            var token = (TokenBase)Activator.CreateInstance(kind, true);
            token.Context = context;
            return token;
        }

        /// <summary>
        /// Where a value may end: before any keyword that may follow it, or at the end of the text.
        /// </summary>
        private IEnumerable<int> ValueEnds(int position, ArgumentTokenBase argument)
        {
            var aliases = Create(argument.ValidNextTypes, argument.Context).OfType<TokenBase>()
                                                                           .Where(x => !(x is ArgumentTokenBase))
                                                                           .Select(KeywordAlias).ToList();
            for (var end = position; end < _text.Length; end++)
            {
                if (aliases.Any(x => StartsWith(end, x)))
                {
                    yield return end;
                }
            }
            yield return _text.Length;
        }

        private string KeywordAlias(TokenBase token) => _context.IsInvariantCulture ? token.SerializationAlias : token.Alias;

        private bool StartsWith(int position, string alias)
            => !string.IsNullOrEmpty(alias) && position + alias.Length <= _text.Length && string.CompareOrdinal(_text, position, alias, 0, alias.Length) == 0;
    }
}
