/*
 * Checks over WMI that a Hyper-V host can run exports. It first rejects the unsupported Hyper-V
 * Server 2008 build. Hosts older than the Win2012_R2 family must also have PowerShell 3 or later
 * and the Hyper-V PowerShell management feature. Every host must have a .NET 4 release at or above
 * DotNet452InstalledRelease.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
#pragma warning disable 1591

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVPrerequisitesIsInstalledValidator : ValidatorBase
    {
        /// <summary>
        /// Optional feature name that is queried on older hosts to confirm the Hyper-V PowerShell
        /// module is enabled.
        /// </summary>
        public const string HyperVPowerShellManagementName = "Microsoft-Hyper-V-Management-PowerShell";

        // base {name} caption for the unsupported Microsoft® Hyper-V™ Server 2008
        private const string UnsupportedWin2008HypervCaption = "Microsoft® Hyper-V™ Server ";

        private static readonly Version UnsupportedWin2008HypervVersion = new Version(6, 0, 6001);

        /// <summary>
        /// Compared with the Revision part of each installed .NET version, so 4.x.y.379893 or
        /// higher passes and 4.x.y.379892 fails.
        /// </summary>
        private const int DotNet452InstalledRelease = 379893;

        private static readonly OperatingSystemFamily MinimalPS3RequiredVersion = OperatingSystemFamily.Win2012_R2;

        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVPrerequisitesIsInstalledValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        public override void Validate()
        {
            var wmi = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            // OS info is fetched once and used for both the Server 2008 check and the PowerShell
            // branch. The caption must equal the constant exactly, ignoring case, and
            // Version.Parse, which throws on malformed text, runs only when it does.
            var osVersion = wmi.GetOSInfo();

            // validate support of Hyper-V Server 2008
            if (osVersion.WmiVersionInfo.Caption.Equals(UnsupportedWin2008HypervCaption, StringComparison.OrdinalIgnoreCase) &&
                Version.Parse(osVersion.WmiVersionInfo.Version) == UnsupportedWin2008HypervVersion)
            {
                throw new Common.Contracts.Virtualization.HyperVException(ExportLocalization.HyperVExportToWin2008HVCoreNotSupported);
            }

            var installedNetFrameworks = wmi.GetInstalledNetFrameworks();
            // Computed before the OS branch because both the combined PowerShell and .NET message
            // and the final check use it.
            var net452IsInstalled = installedNetFrameworks.Any(x => x.Version.Major == 4 && x.Version.Revision >= DotNet452InstalledRelease);

            // Compares enum values, so only families below Win2012_R2 need PowerShell 3 and the
            // module; newer hosts go straight to the .NET check.
            if (osVersion.OsFamily < MinimalPS3RequiredVersion)
            {
                var installedPowerShellVersions = wmi.GetInstalledPowerShellVersions();
                // All returns true on an empty list, so a host reporting no PowerShell versions
                // counts as lacking PowerShell 3. The message also names the missing .NET when
                // that check failed too.
                if (installedPowerShellVersions.All(x => x.Major < 3))
                {
                    if (!net452IsInstalled)
                    {
                        throw new Common.Contracts.Virtualization.HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.NetFramework4PowerShell2NotInstalled, _hyperVCredential.HostName));
                    }

                    throw new Common.Contracts.Virtualization.HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.PowerShell3NotInstalled, _hyperVCredential.HostName));
                }

                // validate HyperV powershell module is installed
                if (!wmi.IsOptionalFeatureEnabled(HyperVPowerShellManagementName))
                {
                    throw new Common.Contracts.Virtualization.HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVPowerShellModuleIsMissing, _hyperVCredential.HostName));
                }
            }

            if (!net452IsInstalled)
            {
                throw new Common.Contracts.Virtualization.HyperVException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.NetFramework4NotInstalled, _hyperVCredential.HostName));
            }
        }
    }
}
