/*
 * Declares the per-type record store that retention and queries go through. Adds are asynchronous;
 * counts, lookups, predicate queries, paged queries and deletes are synchronous. Deletes work by
 * id, by predicate, or by age for one Core.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// A store of records of one type, with retention by age.
    /// </summary>
    public interface IDatabaseStorageRepository<T>
    {
        Task AddAsync(T newRecord);

        Task AddRangeAsync(IEnumerable<T> newRecords);

        long Count();

        T SelectById(Guid recordId);

        IEnumerable<T> SelectAll();

        IEnumerable<T> SelectRange(Expression<Func<T, bool>> predicate);

        IEnumerable<T> SelectRange(Expression<Func<T, bool>> predicate, int skipCount, int max);

        void DeleteById(Guid id);

        void Delete(Expression<Func<T, bool>> predicate);

        /// <summary>
        /// DatabaseRetentionService passes the current UTC time minus the retention period,
        /// together with its own Core id.
        /// </summary>
        void DeleteOlderThan(DateTime olderThanUtcTimestamp, Guid coreId);
    }
}
