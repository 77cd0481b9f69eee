namespace Replay.Core.Implementation.Limitation
{
    using System.Linq;

    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
    using Replay.Core.Contracts.Repositories;

    /// <summary>
    ///     Represents a class that calculates sizes of existing repositories.
    /// </summary>
    public sealed class RepositorySizeCalculator : IRepositorySizeCalculator
    {
        /// <summary>
        ///     Represents an instance of Phantom server manager.
        /// </summary>
        private readonly IO3EServerService _phantomServerService;

        /// <summary>
        ///     Represents an instance of the repositories provider.
        /// </summary>
        private readonly IRepositoriesProvider _repositoriesProvider;

        /// <summary>
        ///     Initializes a new instance of the <see cref="RepositorySizeCalculator" /> class.
        /// </summary>
        /// <param name="phantomServerService">Phantom Server Service.</param>
        /// <param name="repositoriesProvider">The provider of <see cref="IRepository" />.</param>
        public RepositorySizeCalculator(IO3EServerService phantomServerService,
            IRepositoriesProvider repositoriesProvider)
        {
            _phantomServerService = phantomServerService;
            _repositoriesProvider = repositoriesProvider;
        }

        /// <summary>
        ///     Gets <see cref="ulong"/> value that represents the total size of all repositories, that can be limited.
        /// </summary>
        /// <param name="includeReplicationOnly">Whether to include replication only repositories in the total size.</param>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetTotalSizeOfAllEligibleRepositories(bool includeReplicationOnly = false)
        {
            // Allotted size of eligible DVM repositories plus the total size reported by every
            // Phantom server. Phantom servers are never filtered by the replication-only flag.
            // With no repositories and no servers, the result is 0.
            return GetTotalSizeOfDvmRepositories(includeReplicationOnly) + GetTotalSizeOfPhantomRepositories();
        }

        /// <summary>
        ///     Gets value that represents the total size of all repositories that takes the limitation into account.
        /// </summary>
        /// <param name="includeReplicationOnly">Whether to include replication only repositories in the total size.</param>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetAllEligibleRepositoriesUsage(bool includeReplicationOnly = false)
        {
            // Measures space in use rather than allotted size. Each DVM term is capacity minus
            // available, and each Phantom term is the server's reported used space.
            return GetDvmRepositoriesUsage(includeReplicationOnly) + GetPhantomRepositoriesUsage();
        }

        /// <summary>
        ///     Gets value that represents the total size of all replication only repositories that takes the limitation into account.
        /// </summary>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetAllReplicationOnlyRepositoriesUsage()
        {
            // Counts every replication-only repository, regardless of any flag. Because the
            // subtraction is unsigned, each term assumes TotalAvailable does not exceed
            // TotalCapacity. For example, capacity 500 and available 120 contribute 380.
            return _repositoriesProvider.AllReplicationOnlyRepositories.Values.Aggregate(0uL, (current, repository) => current + (repository.TotalCapacity - repository.TotalAvailable));
        }

        /// <summary>
        ///     Gets value that represents the total size of all DVM repositories.
        /// </summary>
        /// <param name="includeReplicationOnly">Whether to include replication only repositories in the total size.</param>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetTotalSizeOfDvmRepositories(bool includeReplicationOnly = false)
        {
            // Sums the sizes from each file configuration's specification, not the live capacity.
            // A repository with several file configurations contributes every one of them.
            // Replication-only repositories are skipped unless includeReplicationOnly is true.
            return _repositoriesProvider.DvmRepositories.Values
                .Where(r => includeReplicationOnly || !r.IsReplicationOnly)
                .SelectMany(r => r.Configuration.FileConfigurations)
                .Select(fc => fc.Specification.Size)
                .Aggregate(0uL, (total, next) => total + next);
        }

        /// <summary>
        ///     Gets value that represents the total size of all DVM repositories that takes the limitation into account.
        /// </summary>
        /// <param name="includeReplicationOnly">Whether to include replication only repositories in the total size.</param>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetDvmRepositoriesUsage(bool includeReplicationOnly = false)
        {
            // Uses the same replication-only filter as GetTotalSizeOfDvmRepositories, so size and
            // usage cover the same set of repositories.
            return _repositoriesProvider.DvmRepositories.Values
                .Where(r => includeReplicationOnly || !r.IsReplicationOnly)
                .Select(r => r.TotalCapacity - r.TotalAvailable)
                .Aggregate(0uL, (total, next) => total + next);
        }

        /// <summary>
        ///     Gets value that represents the total size of all phantom repositories.
        /// </summary>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetTotalSizeOfPhantomRepositories()
        {
            // Uses each server's SummaryInfo.TotalSize, which keeps it on the same basis as the
            // UsedSpace summed by GetPhantomRepositoriesUsage.
            return _phantomServerService.Servers.Values
                .Aggregate(0uL, (total, next) => total + next.SummaryInfo.TotalSize);
        }

        /// <summary>
        ///     Gets value that represents the total size of all Phantom repositories that takes the limitation into account.
        /// </summary>
        /// <returns>The total size of all repositories.</returns>
        public ulong GetPhantomRepositoriesUsage()
        {
            return _phantomServerService.Servers.Values
                .Aggregate(0uL, (total, next) => total + next.SummaryInfo.UsedSpace);
        }
    }
}
