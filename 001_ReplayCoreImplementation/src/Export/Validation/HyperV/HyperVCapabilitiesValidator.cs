/*
 * Reports which export features a Hyper-V host supports: VHDX disks, generation 2 machines, and
 * the names of its virtual switches. GetTargetCapabilities first runs the injected pre-validator,
 * then opens a WMI wrapper with the stored credentials to read the host's OS family. That family
 * sets both feature flags and picks the Hyper-V WMI version for a second connection, which lists
 * the switches. Failures in either phase surface as a HyperVException with a localized message
 * naming the host.
 */
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System.Linq;
using System.Management;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVCapabilitiesValidator : ICapabilitiesValidator<HyperVCapabilities>
    {
        private readonly ValidatorBase _preValidator;
        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
        /// <summary>
        /// Both minimums are compared with &gt;= against the host's OsFamily, so the order of the
        /// enum matters: a Windows Server 2012 host gets VHDX but not generation 2, which needs the
        /// 2012 R2 family.
        /// </summary>
        private static readonly OperatingSystemFamily MinVhdxCapableVersion = OperatingSystemFamily.WindowsServer2012;
        private static readonly OperatingSystemFamily MinGen2CapableVersion = OperatingSystemFamily.WindowsServer2012R2;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public HyperVCapabilitiesValidator(ValidatorBase preValidator, HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory, IHyperVWmiConnectionFactory hyperVWmiConnectionFactory)
        {
            _preValidator = preValidator;
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
        }

        public Common.Contracts.Virtualization.HyperV.HyperVCapabilities GetTargetCapabilities()
        {
            try
            {
                _preValidator.Validate();
            }
            catch (ReplayException)
            {
                // ReplayException is rethrown as is, keeping its type and stack trace; only other
                // exceptions are wrapped into HyperVException below.
                throw;
            }
            catch (System.Exception ex)
            {
                _logger.ErrorException(ex, "An exception has been thrown trying to validate Hyper-V server '{0}'", _hyperVCredential.HostName);
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVIsNotPossible, _hyperVCredential.HostName);
                throw new HyperVException(message, ex);
            }

            IWmiWrapper server;

            try
            {
                // Only WmiException is caught in this block; other exceptions from these calls
                // propagate unwrapped.
                server = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, false);
                server.ValidateConnect();
                var osInfo = server.GetOSInfo();
                var isVhdxSupported = osInfo.OsFamily >= MinVhdxCapableVersion;
                // Hosts that pass the VHDX check request Version3; older hosts request Version1.
                var hyperVVersion = isVhdxSupported ? HyperVVersion.Version3 : HyperVVersion.Version1;
                var hyperVWmiConnection = _hyperVWmiConnectionFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, hyperVVersion);
                var virtualNetworks = new VirtualNetworksCollection();

                // The connection reports its own Version; when it is Unavailable, no query runs
                // and the switch collection stays empty.
                if (hyperVWmiConnection.Version != HyperVVersion.Unavailable)
                {
                    // Version2 and Version3 connections list Msvm_VirtualEthernetSwitch; any other
                    // available version uses Msvm_VirtualSwitch.
                    var query = hyperVWmiConnection.Version == HyperVVersion.Version2 || hyperVWmiConnection.Version == HyperVVersion.Version3
                        ? "select * from Msvm_VirtualEthernetSwitch"
                        : "select * from Msvm_VirtualSwitch";

                    // Each switch name is read from the result's ElementName, and the whole list
                    // is built before anything is added to the collection.
                    var names = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => (string) item["ElementName"]).ToList();

                    foreach (var name in names)
                    {
                        virtualNetworks.Add(name);
                    }
                }

                return new Common.Contracts.Virtualization.HyperV.HyperVCapabilities
                {
                    IsVhdxSupported = isVhdxSupported,
                    IsGeneration2Supported = osInfo.OsFamily >= MinGen2CapableVersion,
                    VirtualNetworks = virtualNetworks
                };
            }
            catch (WmiException wmiEx)
            {
                // WMI failures in this phase get the invalid-credentials message that
                // HyperVCredentialsValidator also uses.
                _logger.ErrorException(wmiEx, "An exception has been thrown trying to establish WMI connection with Hyper-V server '{0}'", _hyperVCredential.HostName);
                var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVInvalidCredentials, _hyperVCredential.HostName);
                throw new HyperVException(message, wmiEx);
            }
        }
    }
}
