/*
 * Checks a hypervisor account before it is used: every account needs a user name, an ESXi account
 * also needs its vCenter host, and a Hyper-V account needs its server address. An account of any
 * other type passes with a user name alone. Every failure throws the same
 * InvalidOperationException.
 */
using System;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Appliance.Virtual.Validation
{
    /// <summary>
    /// Checks that a hypervisor account names its host and user: an ESXi/vCenter host or a Hyper-V server.
    /// </summary>
    public class HypervisorAccountInformationValidator : ValidatorBase
    {
        private readonly HypervisorAccountInformation _accountInformation;

        public HypervisorAccountInformationValidator(HypervisorAccountInformation accountInformation)
        {
            _accountInformation = accountInformation;
        }

        public override void Validate()
        {
            // A null account fails here, so the type checks below never see null.
            if (_accountInformation == null || string.IsNullOrEmpty(_accountInformation.UserName))
            {
                throw new InvalidOperationException(VirtualApplianceLocalization.InvalidHypervisorAccountInformationError);
            }

            // The as-casts pick at most one of the two further checks, and neither applies to
            // other account types.
            var esxiAccountInformation = _accountInformation as EsxiAccountInformation;
            if (esxiAccountInformation != null && string.IsNullOrEmpty(esxiAccountInformation.VcenterHost))
            {
                throw new InvalidOperationException(VirtualApplianceLocalization.InvalidHypervisorAccountInformationError);
            }

            var hyperVAccountInformation = _accountInformation as HyperVAccountInformation;
            if (hyperVAccountInformation != null && string.IsNullOrEmpty(hyperVAccountInformation.HyperVServerAddress))
            {
                throw new InvalidOperationException(VirtualApplianceLocalization.InvalidHypervisorAccountInformationError);
            }
        }
    }
}
