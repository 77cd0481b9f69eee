/*
 * Supplies text for each stage of a rollup: every read-only property here passes straight through
 * to one RollupLocalization member, with no other state or logic.
 */
namespace Replay.Core.Implementation.Rollup
{
    /// <summary>
    /// Members are properties rather than constants, so each read fetches the value from
    /// RollupLocalization again instead of fixing it at compile time.
    /// </summary>
    public static class RollupPhase
    {
        /// <summary>
        /// Property names do not always match the member they read, as here and in the last four
        /// properties, so trace a phase by its returned member.
        /// </summary>
        public static string CloneBaseIndexFile
        {
            get { return RollupLocalization.CloningBaseIndexFile; }
        }

        public static string IncrementRecordsRefCount
        {
            get { return RollupLocalization.IncrementRecordsRefCount; }
        }

        public static string WriteNewRecords
        {
            get { return RollupLocalization.WriteNewRecords; }
        }

        public static string WriteNewRecordsWithDecrementingRefCountForOverriddenRecords
        {
            get { return RollupLocalization.WriteNewRecordsWithDecrementingRefCountForOverriddenRecords; }
        }

        public static string DeleteObsoleteVolumeImageChains
        {
            get { return RollupLocalization.DeleteObsoleteVolumeImageChains; }
        }

        public static string Preparing
        {
            get { return RollupLocalization.PrepareRollupPhase; }
        }

        public static string Relocating
        {
            get { return RollupLocalization.RelocationRollupPhase; }
        }

        public static string Performing
        {
            get { return RollupLocalization.PerformingRollupPhase; }
        }

        public static string PostProcessing
        {
            get { return RollupLocalization.PostProcessingRollupPhase; }
        }
    }
}
