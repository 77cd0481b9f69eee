namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// The form of <see cref="IRecoveryPointsProvider.QueryRecoveryPoints(Guid, bool, bool)"/> that the archive service and the
    /// scheduled archive command call with named arguments (storageSnapshotsOnly, updateCommonInfo); C# binds this extension
    /// only for the named form.
    /// </summary>
    public static class RecoveryPointsProviderArchiveExtensions
    {
        public static IRecoveryPointsDictionary<IRecoveryPoint> QueryRecoveryPoints(this IRecoveryPointsProvider provider, Guid agentId, bool storageSnapshotsOnly, bool updateCommonInfo)
        {
            return provider.QueryRecoveryPoints(agentId, storageSnapshotsOnly, updateCommonInfo);
        }
    }
}
