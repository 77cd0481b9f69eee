using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Contracts.Appliance
{
    /// <summary>
    /// Applies the trial licence that an appliance ships with.
    /// </summary>
    public interface IApplianceLicenseService
    {
        /// <summary>
        /// Reads the trial licence of the appliance and applies it as the group key; the licence
        /// service (and the licence portal behind it) decides whether it is accepted.
        /// </summary>
        ChangeGroupKeyResponse ApplyTrialApplianceLicense();
    }
}
