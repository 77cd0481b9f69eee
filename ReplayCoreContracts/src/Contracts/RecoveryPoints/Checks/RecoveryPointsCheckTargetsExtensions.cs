namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    /// <summary>
    /// Translations of the targets of a recovery point check.
    /// </summary>
    public static class RecoveryPointsCheckTargetsExtensions
    {
        /// <summary>
        /// The read targets of the read part of a check: CheckRead reads the records' metadata, CheckChecksum reads the
        /// raw records and verifies their checksums; other targets are not read checks.
        /// </summary>
        public static ReadCheckTargets ToReadCheckTargets(this RecoveryPointsCheckTargets targets)
        {
            var result = ReadCheckTargets.None;
            if ((targets & RecoveryPointsCheckTargets.CheckRead) == RecoveryPointsCheckTargets.CheckRead)
            {
                result |= ReadCheckTargets.Metadata;
            }

            if ((targets & RecoveryPointsCheckTargets.CheckChecksum) == RecoveryPointsCheckTargets.CheckChecksum)
            {
                result |= ReadCheckTargets.RawData;
            }

            return result;
        }
    }
}
