// Stand-in for the host client's search service and its object query runner.
using System;
using Ascon.Pilot.SDK;

namespace HostClient
{
    /// <summary>
    /// Runs search-box expressions against the documents of the store. This first form reads no
    /// grammar yet: an empty expression matches every document, any other is reported and fails,
    /// so a filter it cannot read never lets a rule through.
    /// </summary>
    public sealed class SearchService : ISearchService
    {
        private readonly IObjectsRepository _repository;
        private readonly Func<Guid, IDataObject> _findObject;

        public SearchService(IObjectsRepository repository, Func<Guid, IDataObject> findObject)
        {
            _repository = repository;
            _findObject = findObject;
        }

        public IQueryBuilder GetQueryBuilderFromDocumentExplorerSearchExpression(string expression, bool includeDeleted)
        {
            return new QueryBuilder(expression);
        }

        public IObjectQueryRunner GetObjectQueryRunner(IQueryBuilder queryBuilder)
        {
            return new QueryRunner(((QueryBuilder)queryBuilder).Expression);
        }

        private sealed class QueryBuilder : IQueryBuilder
        {
            public QueryBuilder(string expression)
            {
                Expression = expression ?? string.Empty;
            }

            public string Expression { get; }
        }

        private sealed class QueryRunner : IObjectQueryRunner
        {
            private readonly string _expression;

            public QueryRunner(string expression)
            {
                _expression = expression;
            }

            public bool Run(Guid objectId)
            {
                if (_expression.Trim().Length == 0)
                {
                    return true;
                }
                Console.Error.WriteLine("search: filter not understood, rule not applied: " + _expression);
                return false;
            }
        }
    }
}
