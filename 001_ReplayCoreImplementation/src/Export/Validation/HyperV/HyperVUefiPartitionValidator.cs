/*
 * Checks whether a Hyper-V host can boot the exported machine given its firmware type. BIOS
 * machines pass, UEFI machines need a host of the Win2012_R2 family or later, and any other
 * firmware value is rejected. A WmiException raised while checking is logged and reported as
 * invalid credentials.
 */
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVUefiPartitionValidator : ValidatorBase
    {
        // Currently Hyper-V in Windows Server 2012 and Windows 8 can't support start from Efi disk.
        // Thus after recovery of UEFI machine to Hyper-V Win2012/Win8 machine wouldn't boot
        // In Win2012 R2 and Win8.1 this possibility was added.
        private static readonly OperatingSystemFamily MinGen2CapableVersion = OperatingSystemFamily.Win2012_R2;

        private readonly HyperVCredential _hyperVCredential;
        private readonly BiosType _biosType;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVUefiPartitionValidator(BiosType biosType, HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory)
        {
            _biosType = biosType;
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            try
            {
                // Only the UEFI case contacts the host; BIOS returns without opening a WMI
                // connection.
                switch (_biosType)
                {
                    case BiosType.Uefi:
                        var wmiWrapper = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);

                        // The connection is checked before the OS query, and a WmiException from
                        // either step is handled by the catch below.
                        wmiWrapper.ValidateConnect();
                        var osVersion = wmiWrapper.GetOSInfo();
                        // Compares enum values, so a Win2012_R2 host or any later family passes.
                        if (osVersion.OsFamily < MinGen2CapableVersion)
                        {
                            throw new ExportException(
                                SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVEfiGeneration1NotSupported));
                        }

                        return;

                    case BiosType.Bios:
                        return;

                    // Any BiosType value other than Uefi and Bios throws rather than passing.
                    default:
                        throw new ExportException(
                            SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.CanNotIdentifyBiosTypeMachineMayNotBoot));
                }
            }
            catch (WmiException e)
            {
                // Logs the host name with the original exception, then rethrows as HyperVException
                // with that exception as the inner one. Other exception types, including the
                // ExportException thrown above, are not caught by this handler.
                _logger.ErrorException(e, "An exception has been thrown trying to establish WMI connection with Hyper-V server '{0}'", _hyperVCredential.HostName);

                throw new Common.Contracts.Virtualization.HyperVException(
                    SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVInvalidCredentials, _hyperVCredential.HostName), e);
            }
        }

        /// <summary>
        /// Static logger shared by all instances. It is declared after Validate but is initialized
        /// with the type, before any instance exists.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
