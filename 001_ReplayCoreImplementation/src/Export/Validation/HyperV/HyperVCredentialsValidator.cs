/*
 * Checks that the stored host name, user name and decrypted password can open a WMI connection to
 * the Hyper-V host. A WMI failure becomes a HyperVException with the localized invalid-credentials
 * message.
 */
using Replay.Common.Contracts;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVCredentialsValidator : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVCredentialsValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            // The wrapper is created outside the try, so only failures from ValidateConnect are
            // translated; anything Create throws propagates as is.
            var server = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            try
            {
                server.ValidateConnect();
            }
            catch (WmiException wmiEx)
            {
                // The original WmiException is logged and kept as the inner exception of the
                // HyperVException.
                _logger.ErrorException(wmiEx, "An exception has been thrown trying to establish WMI connection with Hyper-V server '{0}'", _hyperVCredential.HostName);
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVInvalidCredentials, _hyperVCredential.HostName);
                throw new HyperVException(message, wmiEx);
            }
        }
    }
}
