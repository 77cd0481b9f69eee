// Stand-in for the Windows disk quota control of one volume (see DiskQuotaControlFactory): quotas read as disabled.
namespace Replay.Common.Implementation.Utilities.DiskQuota
{
    using Replay.Common.Contracts.Metadata.Storage.Quota;
    using Replay.Common.Contracts.Utilities.DiskQuota;

    public class DiskQuotaControl : IDiskQuotaControl
    {
        public DiskQuotaControl()
        {
            OriginalQuotaState = QuotaState.Disabled;
            // OriginalQuotaState is fixed at construction and never set again, so Revert always
            // restores Disabled.
            QuotaState = OriginalQuotaState;
        }

        public QuotaState QuotaState { get; set; }

        public QuotaState OriginalQuotaState { get; private set; }

        public bool IsEnabled
        {
            // Follows QuotaState, so it becomes true only after a caller sets QuotaState to
            // Enabled.
            get { return QuotaState == QuotaState.Enabled; }
        }

        public void Revert()
        {
            QuotaState = OriginalQuotaState;
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
