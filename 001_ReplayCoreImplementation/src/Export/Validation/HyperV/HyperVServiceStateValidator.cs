/*
 * Requires the Hyper-V service named by HyperVServiceName to be running on the target host,
 * reading its state through a WMI wrapper built from the stored credentials. Exceptions are not
 * translated: WMI errors propagate as thrown, and only a service that is not running yields the
 * localized HyperVException.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Virtualization;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVServiceStateValidator : ValidatorBase
    {
        /// <summary>
        /// Public constant passed to GetServiceInfo as the name of the service to look up.
        /// </summary>
        public const string HyperVServiceName = "vmms";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVServiceStateValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            var server = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            var hyperVService = server.GetServiceInfo(HyperVServiceName);
            // All three conditions must hold. A null result, a State other than Running, or
            // Started being false each count as stopped.
            var hyperVServiceIsRunning = hyperVService != null && hyperVService.State == State.Running && hyperVService.Started;

            if (!hyperVServiceIsRunning)
            {
                _logger.Error("Hyper-V service is stopped on machine {0}", _hyperVCredential.HostName);
                throw new HyperVException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.HyperVServiceStopped, _hyperVCredential.HostName));
            }
        }
    }
}
