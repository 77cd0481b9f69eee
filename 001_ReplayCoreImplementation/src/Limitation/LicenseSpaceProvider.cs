/*
 * Reports how much repository space the license still allows by subtracting the current eligible
 * repository size from the licensed maximum.
 */
using System;
using Replay.Core.Contracts.License;
using Replay.Core.Contracts.Limitation;

namespace Replay.Core.Implementation.Limitation
{
    /// <summary>
    /// One class serves both ILicenseSpaceProvider interfaces.
    /// </summary>
    public class LicenseSpaceProvider : ILicenseSpaceProvider, Appliance.ILicenseSpaceProvider
    {
        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IRepositorySizeCalculator _capacityUsageCalculator;

        public LicenseSpaceProvider(IVersionLimitationManager versionLimitationManager, IRepositorySizeCalculator capacityUsageCalculator)
        {
            _versionLimitationManager = versionLimitationManager;
            _capacityUsageCalculator = capacityUsageCalculator;
        }

        public ulong GetUnusedLicensedSpace()
        {
            if (!_versionLimitationManager.VersionLimitation.RepositoriesLimitations.IsRepositorySizeLimited)
            {
                // UInt64.MaxValue stands for unlimited space when the license sets no repository
                // size limit.
                return UInt64.MaxValue;
            }

            ulong maxRepositoriesSizeAllowed =
                _versionLimitationManager.VersionLimitation.RepositoriesLimitations.MaxRepositoriesSizeAllowed;
            ulong totalSizeOfAllEligibleRepositories =
                _capacityUsageCalculator.GetTotalSizeOfAllEligibleRepositories(false);
            // Clamped at zero so unsigned subtraction cannot wrap: a maximum of 500 with 200 used
            // returns 300, while 500 with 700 used returns 0.
            ulong result = (maxRepositoriesSizeAllowed > totalSizeOfAllEligibleRepositories
                ? maxRepositoriesSizeAllowed - totalSizeOfAllEligibleRepositories
                : 0);
            return result;
        }
    }
}
