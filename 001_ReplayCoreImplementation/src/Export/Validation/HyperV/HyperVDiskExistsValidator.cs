/*
 * Checks over WMI, with the stored credentials, that the drive named at the start of an export
 * path exists on the Hyper-V host. A missing drive and a failed WMI query each give their own
 * localized HyperVException message.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVDiskExistsValidator : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly string _path;

        public HyperVDiskExistsValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory, string path)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
            _path = path;
        }

        public override void Validate()
        {
            var server = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            try
            {
                // Takes the first two characters as the drive, so "D:\VMs\Export" yields "D:". A
                // path shorter than two characters makes Substring throw
                // ArgumentOutOfRangeException, which the WmiException handler does not catch.
                var driveLetter = _path.Substring(0, 2);

                if (!server.Environment.IsDiskExists(driveLetter))
                {
                    throw new HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.DiskDoesNotExists, driveLetter, _hyperVCredential.HostName));
                }
            }
            catch (WmiException wmiEx)
            {
                // A WMI failure leaves the drive's existence unknown, so the generic
                // HyperVIsNotPossible message is used instead of DiskDoesNotExists.
                _logger.ErrorException(wmiEx, "An exception has been thrown trying to check exists of disk {0} on machine '{1}'", _path, _hyperVCredential.HostName);
                var knownException = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVIsNotPossible, _hyperVCredential.HostName);
                throw new HyperVException(knownException, wmiEx);
            }
        }
    }
}
