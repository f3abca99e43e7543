// Stand-in for the host client's search service and its object query runner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ascon.Pilot.SDK;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;
using Newtonsoft.Json.Linq;
using PdfGraphicLayers.FilterGrammar;

namespace HostClient
{
    /// <summary>
    /// Reads search-box expressions in the user's language with the filter grammar and runs them
    /// against one document of the store: each term must match, an excluded one must not. A text
    /// the grammar does not read is reported and matches nothing, so a filter it cannot read never
    /// lets a rule through.
    /// </summary>
    public sealed class SearchService : ISearchService
    {
        private readonly IObjectsRepository _repository;
        private readonly Func<Guid, IDataObject> _findObject;
        private readonly FilterSearchExpressionContext _grammar;

        public SearchService(IObjectsRepository repository, Func<Guid, IDataObject> findObject)
        {
            _repository = repository;
            _findObject = findObject;
            // Reading shows no dialog: the element-book dialog is only offered while typing.
            _grammar = new FilterSearchExpressionContext(repository, new AttributeFormatParser(), new DialogService(TextWriter.Null));
        }

        public IQueryBuilder GetQueryBuilderFromDocumentExplorerSearchExpression(string expression, bool includeDeleted)
        {
            return new QueryBuilder(expression ?? string.Empty, _grammar.Parse(expression ?? string.Empty));
        }

        public IObjectQueryRunner GetObjectQueryRunner(IQueryBuilder queryBuilder)
        {
            return new QueryRunner(this, (QueryBuilder)queryBuilder);
        }

        private sealed class QueryBuilder : IQueryBuilder
        {
            public QueryBuilder(string text, ISearchExpression expression)
            {
                Text = text;
                Expression = expression;
            }

            public string Text { get; }
            /// <summary>
            /// Null when the text does not follow the grammar.
            /// </summary>
            public ISearchExpression Expression { get; }
        }

        private sealed class QueryRunner : IObjectQueryRunner
        {
            private readonly SearchService _owner;
            private readonly QueryBuilder _query;

            public QueryRunner(SearchService owner, QueryBuilder query)
            {
                _owner = owner;
                _query = query;
            }

            public bool Run(Guid objectId)
            {
                if (_query.Expression == null)
                {
                    Console.Error.WriteLine("search: filter not understood, rule not applied: " + _query.Text);
                    return false;
                }
                var document = _owner._findObject(objectId);
                return document != null && Terms(_query.Expression.Tokens).All(x => _owner.Matches(x, document) != x[0] is MustNotToken);
            }
        }

        /// <summary>
        /// Terms are separated by the whitespace between them (not the one inside a term).
        /// </summary>
        private static IEnumerable<List<IToken>> Terms(IEnumerable<IToken> tokens)
        {
            var term = new List<IToken>();
            foreach (var token in tokens)
            {
                if (token is FilterWhitespaceToken)
                {
                    yield return term;
                    term = new List<IToken>();
                }
                else
                {
                    term.Add(token);
                }
            }
            if (term.Count > 0)
            {
                yield return term;
            }
        }

        private bool Matches(List<IToken> term, IDataObject document)
        {
            var arguments = term.OfType<ArgumentTokenBase>().ToList();
            if (term.Any(x => x is TypeToken))
            {
                return arguments.Any(x => x.Value == document.Type.Name);
            }
            if (!(arguments.FirstOrDefault() is AttributeNameTokenBase name))
            {
                // Phrases, quoted or not, are looked for in the document's name.
                return arguments.All(x => (document.DisplayName ?? string.Empty).IndexOf(x.Value, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            document.Attributes.TryGetValue(name.AttributeName, out var value);
            var items = Items(value).ToList();
            if (term.Any(x => x is UserStateAttributeIsSetToken))
            {
                return items.Count > 0;
            }
            var conditions = arguments.Skip(1).ToList();
            switch (name)
            {
                case StringAttributeNameToken _:
                    return conditions.Any(c => items.Any(x => Text(x).IndexOf(c.Value, StringComparison.CurrentCultureIgnoreCase) >= 0));
                case IntegerNumberAttributeNameToken _:
                case FloatNumberAttributeNameToken _:
                    return conditions.Any(c => Number(c.Value) is decimal n && items.Any(x => Number(x) == n));
                case DateAttributeNameToken _:
                    var periods = Periods(conditions);
                    return items.Select(Date).Any(x => x != null && periods.Any(p => x.Value.Date >= p.From && x.Value.Date < p.To));
                default:
                    // States by id, people by id (an org-unit attribute holds people's ids), element-book
                    // elements by id, several of them separated by commas.
                    var ids = conditions.SelectMany(c => c is OrgUnitMeArgumentToken ? new[] { CurrentPersonId() } : c.Value.Split(','))
                                        .Select(x => x?.Trim()).ToList();
                    return items.Any(x => ids.Contains(Text(x), StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The client runs as the machine's user, whose login names the current person.
        /// </summary>
        private string CurrentPersonId()
        {
            return _repository.GetPeople().FirstOrDefault(x => x.Login == Environment.UserName)?.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The values an attribute holds: none for a missing or empty one, each element of a list.
        /// </summary>
        private static IEnumerable<object> Items(object value)
        {
            if (value is JValue json)
            {
                value = json.Value;
            }
            if (value == null || value is string text && text.Length == 0)
            {
                return Enumerable.Empty<object>();
            }
            return value is IEnumerable list && !(value is string) ? list.Cast<object>().SelectMany(Items) : new[] { value };
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private static decimal? Number(object value)
        {
            var text = value is string s ? s.Replace(',', '.') : Text(value);
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : (decimal?)null;
        }

        private static DateTime? Date(object value)
        {
            if (value is DateTime date)
            {
                return date;
            }
            return DateTime.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date : (DateTime?)null;
        }

        /// <summary>
        /// The days each date condition spans: a year, narrowed by the month and day that follow
        /// it, or a period counted from today.
        /// </summary>
        private static List<(DateTime From, DateTime To)> Periods(IEnumerable<ArgumentTokenBase> conditions)
        {
            var periods = new List<(DateTime From, DateTime To)>();
            int year = 0, month = 0;
            foreach (var condition in conditions)
            {
                int.TryParse(condition.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number);
                switch (condition)
                {
                    case YearToken _:
                        year = number;
                        periods.Add(Day(year, 1, 1) is DateTime y ? (y, y.AddYears(1)) : default);
                        break;
                    case MonthToken _:
                        month = number;
                        periods[periods.Count - 1] = Day(year, month, 1) is DateTime m ? (m, m.AddMonths(1)) : default;
                        break;
                    case DayToken _:
                        periods[periods.Count - 1] = Day(year, month, number) is DateTime d ? (d, d.AddDays(1)) : default;
                        break;
                    default:
                        periods.Add(TextPeriod(condition.Value));
                        break;
                }
            }
            return periods;
        }

        private static DateTime? Day(int year, int month, int day)
        {
            return year >= 1 && year <= 9998 && month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
                ? new DateTime(year, month, day)
                : (DateTime?)null;
        }

        private static (DateTime From, DateTime To) TextPeriod(string text)
        {
            var today = DateTime.Today;
            // Weeks start on Monday, as the user's calendar has them.
            var week = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            var month = new DateTime(today.Year, today.Month, 1);
            var year = new DateTime(today.Year, 1, 1);
            switch (text)
            {
                case DateTextArgumentToken.Today: return (today, today.AddDays(1));
                case DateTextArgumentToken.Yesterday: return (today.AddDays(-1), today);
                case DateTextArgumentToken.ThisWeek: return (week, week.AddDays(7));
                case DateTextArgumentToken.LastWeek: return (week.AddDays(-7), week);
                case DateTextArgumentToken.ThisMonth: return (month, month.AddMonths(1));
                case DateTextArgumentToken.LastMonth: return (month.AddMonths(-1), month);
                case DateTextArgumentToken.ThisYear: return (year, year.AddYears(1));
                case DateTextArgumentToken.LastYear: return (year.AddYears(-1), year);
                default: return default;
            }
        }
    }
}
