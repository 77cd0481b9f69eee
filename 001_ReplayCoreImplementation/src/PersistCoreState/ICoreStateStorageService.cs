/*
 * Declares a database repository of core state records with one extra usage query. The filter
 * parameters select the records, and the fetch options project each one into an output type that
 * the caller chooses.
 */
namespace Replay.Core.Implementation.PersistCoreState
{
    using System.Collections.Generic;
    using Replay.Core.Implementation.Reporting;
    using Replay.Core.Implementation.Storage;

    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces", Justification = "This interface will be extended")]
    public interface ICoreStateStorageService : IDatabaseStorageRepository<CoreStateInfoRecord>
    {
        IEnumerable<TOutput> GetStorageUsage<TOutput>(RepositoryUsageFilterParameters filterParameters, FetchOptions<CoreStateInfoRecord, TOutput> fetchOptions);
    }
}
