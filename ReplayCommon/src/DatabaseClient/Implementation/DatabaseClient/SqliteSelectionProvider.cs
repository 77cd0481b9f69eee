/*
 * Collects column conditions through chained Where calls and passes all of them to the query
 * delegate the client supplied when Select runs. Conditions pile up on the instance and nothing
 * here removes them, so each Select sees every Where made so far.
 */
namespace DatabaseClient.Implementation.DatabaseClient
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using global::DatabaseClient.Contracts.SelectionProvider;

    /// <summary>
    /// The conditions of a selection on a <see cref="SqliteDatabaseClient{T}"/>; <see cref="Select"/> runs it.
    /// </summary>
    public class SqliteSelectionProvider<T> : ISelectionProvider<T>
        where T : class
    {
        private readonly Func<IList<SqliteDatabaseClient<T>.Condition>, IEnumerable<T>> _query;
        private readonly List<SqliteDatabaseClient<T>.Condition> _conditions = new List<SqliteDatabaseClient<T>.Condition>();

        internal SqliteSelectionProvider(Func<IList<SqliteDatabaseClient<T>.Condition>, IEnumerable<T>> query)
        {
            _query = query;
        }

        public ISelectionProvider<T> Where(Expression<Func<T, object>> field, Is comparison, object value)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            _conditions.Add(new SqliteDatabaseClient<T>.Condition(SqliteDatabaseClient<T>.ColumnOf(field), comparison, value));
            // Returning this lets calls chain: provider.Where(a, ...).Where(b, ...).Select() runs
            // one query with both conditions.
            return this;
        }

        public IList<T> Select()
        {
            return System.Linq.Enumerable.ToList(_query(_conditions));
        }
    }
}
