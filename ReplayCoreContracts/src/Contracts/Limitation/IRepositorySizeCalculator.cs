namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// The sizes and usage of the repositories that the edition's limits count.
    /// </summary>
    public interface IRepositorySizeCalculator
    {
        ulong GetTotalSizeOfAllEligibleRepositories(bool includeReplicationOnly = false);

        ulong GetAllEligibleRepositoriesUsage(bool includeReplicationOnly = false);

        ulong GetAllReplicationOnlyRepositoriesUsage();

        ulong GetTotalSizeOfDvmRepositories(bool includeReplicationOnly = false);

        ulong GetDvmRepositoriesUsage(bool includeReplicationOnly = false);

        ulong GetTotalSizeOfPhantomRepositories();

        ulong GetPhantomRepositoriesUsage();
    }
}
