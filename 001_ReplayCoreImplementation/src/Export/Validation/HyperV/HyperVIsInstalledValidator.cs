/*
 * Confirms over WMI that the Hyper-V role is present on the target host. HyperVInstalledHelper
 * does the detection, using a wrapper built from the stored credentials. A negative answer and a
 * WMI error are reported as separate localized HyperVException messages.
 */
using System.Management;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVIsInstalledValidator : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVIsInstalledValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            // The wrapper is created outside the try, so exceptions from Create are not
            // translated.
            var server = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            try
            {
                // Only a WmiException from the helper is translated below; other exception types
                // propagate unchanged.
                var isHyperVInstalled = HyperVInstalledHelper.IsHyperVInstalled(server);

                if (!isHyperVInstalled)
                {
                    throw new HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVIsMissing, _hyperVCredential.HostName));
                }
            }
            catch (WmiException wmiEx)
            {
                // A WMI failure leaves installation unknown, so it maps to HyperVIsNotPossible
                // rather than HyperVIsMissing.
                _logger.ErrorException(wmiEx, "An exception has been thrown trying to check Hyper-V role and feature on machine '{0}'", _hyperVCredential.HostName);
                var knownException = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVIsNotPossible, _hyperVCredential.HostName);
                throw new HyperVException(knownException, wmiEx);
            }
        }
    }
}
