/*
 * Checks a requested number of exports against the virtual standby agent limit in the current
 * version limitations, and throws ApplianceRestrictionException with a localized message when the
 * request is over it. A limit of zero gets a separate message saying virtual standby is not
 * allowed for this product at all.
 */
using Replay.Core.Contracts.Limitation;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Export
{
    public class ExportLimitationChecker : IExportLimitationChecker
    {
        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IWhiteLabelingService _whiteLabelingService;

        public ExportLimitationChecker(
            IVersionLimitationManager versionLimitationManager,
            IWhiteLabelingService whiteLabelingService
            )
        {
            _versionLimitationManager = versionLimitationManager;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// The zero-limit check runs first, so with a limit of 0 even a request for 0 exports
        /// throws; with a limit of 3, a request for 3 passes and a request for 4 throws.
        /// </summary>
        public void ThrowIfNumberOfExportsNotAllowed(int numberOfExports)
        {
            if (_versionLimitationManager.VersionLimitation.VirtualStandbyLimitations.MaxAllowedNumberOfAgents == 0)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.VirtualStandbyIsNotAllowedForThisAppliance,
                    _versionLimitationManager.VersionLimitation.ProductAlias);
                throw new ApplianceRestrictionException(message);
            }

            // This message includes the product alias, the numeric limit and the white-labeled
            // core product name.
            if (numberOfExports > _versionLimitationManager.VersionLimitation.VirtualStandbyLimitations.MaxAllowedNumberOfAgents)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.OnlyNExportsAreAcceptableForThisAppliance,
                    _versionLimitationManager.VersionLimitation.ProductAlias,
                    _versionLimitationManager.VersionLimitation.VirtualStandbyLimitations.MaxAllowedNumberOfAgents,
                    _whiteLabelingService.WhiteLabelingInfo.CoreProductName
                    );
                throw new ApplianceRestrictionException(message);
            }
        }
    }
}
