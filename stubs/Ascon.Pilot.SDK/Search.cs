// Stand-in for the host SDK's search service and object query runner.
using System;

namespace Ascon.Pilot.SDK
{
    public interface ISearchService
    {
        /// <summary>
        /// Reads a search-box expression in the user's language into a query.
        /// </summary>
        IQueryBuilder GetQueryBuilderFromDocumentExplorerSearchExpression(string expression, bool includeDeleted);
        IObjectQueryRunner GetObjectQueryRunner(IQueryBuilder queryBuilder);
    }

    /// <summary>
    /// A query as the search service built it.
    /// </summary>
    public interface IQueryBuilder
    {
    }

    public interface IObjectQueryRunner
    {
        /// <summary>
        /// Whether the object matches the query.
        /// </summary>
        bool Run(Guid objectId);
    }
}
