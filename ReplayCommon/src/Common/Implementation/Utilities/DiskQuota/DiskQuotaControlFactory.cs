// Stand-in for the Windows disk quota control (the DiskQuotaControl COM object of dskquota.dll), which can't be had
// here: a volume has no quota enforcement this Core can see, so each control reports quotas disabled; a state set
// is kept on the control only (no volume is changed) and Revert puts the reported state back.
namespace Replay.Common.Implementation.Utilities.DiskQuota
{
    using Replay.Common.Contracts.Utilities.DiskQuota;

    public class DiskQuotaControlFactory : IDiskQuotaControlFactory
    {
        public IDiskQuotaControl Create(string volumePath)
        {
            return new DiskQuotaControl();
        }
    }
}
