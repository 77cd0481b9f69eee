namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// The form of <see cref="IRecoveryPointsProvider.QueryRecoveryPoints(Guid, bool, bool)"/> that the export queue
    /// calls with named arguments (byLogicalVolume, allowCacheUsage). The interface keeps the names its other callers use
    /// (includeUnprotected, includeUnreadable); C# binds this extension only for the named form.
    /// </summary>
    public static class RecoveryPointsProviderExtensions
    {
        public static IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(this IRecoveryPointsProvider provider, Guid agentId, bool byLogicalVolume, bool allowCacheUsage)
        {
            return provider.QueryRecoveryPoints(agentId, byLogicalVolume, allowCacheUsage);
        }
    }
}
