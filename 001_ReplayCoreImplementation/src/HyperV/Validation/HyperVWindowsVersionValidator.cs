/*
 * Rejects a Hyper-V host whose operating system family, read over WMI with the stored credential,
 * ranks below a minimum family in the enum's order. The error message names the reported family
 * and the agent product name from the white-labeling service, so the product text follows the
 * branding in use.
 */
using System.Globalization;

using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.HyperV.Validation
{
    /// <summary>
    /// HyperV windows version validator
    /// </summary>
    public class HyperVWindowsVersionValidator : ValidatorBase
    {
        /// <summary>
        /// The comparison uses the underlying enum values. Families declared before this member
        /// fail validation, while this member and any declared after it pass.
        /// </summary>
        private static readonly OperatingSystemFamily MinSupportedWindowsVersion = OperatingSystemFamily.Windows;

        private readonly HyperVCredential _hyperVCredential;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IWhiteLabelingService _whiteLabelingService;

        /// <summary>
        /// <see cref="HyperVWindowsVersionValidator"/>
        /// </summary>
        /// <param name="hyperVCredential"></param>
        /// <param name="wmiWrapperFactory"></param>
        /// <param name="whiteLabelingService"></param>
        public HyperVWindowsVersionValidator(HyperVCredential hyperVCredential, IWmiWrapperFactory wmiWrapperFactory, IWhiteLabelingService whiteLabelingService)
        {
            _hyperVCredential = hyperVCredential;
            _wmiWrapperFactory = wmiWrapperFactory;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <inheritdoc/>
        public override void Validate()
        {
            // Nothing in this method is caught, so failures from the factory, the cast or
            // GetOSInfo reach the caller unchanged.
            var wmi = _wmiWrapperFactory.Create(_hyperVCredential.HostName, _hyperVCredential.UserName, _hyperVCredential.PasswordDecrypted, true);
            var osInfo = ((IWmiEnvironment)wmi).GetOSInfo();

            if (osInfo.OsFamily < MinSupportedWindowsVersion)
            {
                throw new HyperVException(string.Format(CultureInfo.InvariantCulture, HyperVLocalization.ErrorMinSupportedWindowsVersion, osInfo.OsFamily, _whiteLabelingService.WhiteLabelingInfo.AgentProductName));
            }
        }
    }
}
