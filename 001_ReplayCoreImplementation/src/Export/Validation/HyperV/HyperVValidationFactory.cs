/*
 * Builds the Hyper-V export validators, giving each the shared WMI wrapper factory, plus the
 * Hyper-V WMI connection factory for capability probing. Single checks can be created one by one.
 * CreateRoleIsInstalledValidator combines credentials, role installation, prerequisites and
 * service state into one chain that other methods reuse as a base. Each call builds new validator
 * instances, and the factory keeps no per-credential state.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.HyperV.Validation;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVValidationFactory : IHyperVValidationFactory
    {
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;

        public HyperVValidationFactory(IWmiWrapperFactory wmiWrapperFactory, IHyperVWmiConnectionFactory hyperVWmiConnectionFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
        }

        public ValidatorBase CreateCredentialsValidator(HyperVCredential credential)
        {
            return new HyperVCredentialsValidator(credential, _wmiWrapperFactory);
        }

        public ICapabilitiesValidator<HyperVCapabilities> CreateCapabilitiesValidator(HyperVCredential credential)
        {
            // The capabilities validator gets the full role chain as its pre-validator, so
            // GetTargetCapabilities runs those checks before probing VHDX, generation 2 and switch
            // support.
            return new HyperVCapabilitiesValidator(CreateRoleIsInstalledValidator(credential), credential, _wmiWrapperFactory, _hyperVWmiConnectionFactory);
        }

        public ValidatorBase CreateHyperVIsInstalledValidator(HyperVCredential credential)
        {
            return new HyperVIsInstalledValidator(credential, _wmiWrapperFactory);
        }

        public ValidatorBase CreateHostNameValidator(string hostName)
        {
            return new HostNameValidator(hostName);
        }

        public ValidatorBase CreateRoleIsInstalledValidator(HyperVCredential credential)
        {
            // The checks are combined in this order: credentials, role installed, prerequisites,
            // service running.
            return CreateCredentialsValidator(credential)
                .Combine(CreateHyperVIsInstalledValidator(credential))
                .Combine(new HyperVPrerequisitesIsInstalledValidator(credential, _wmiWrapperFactory))
                .Combine(CreateServiceStateValidator(credential));
        }

        public ValidatorBase CreateServiceStateValidator(HyperVCredential credential)
        {
            return new HyperVServiceStateValidator(credential, _wmiWrapperFactory);
        }

        public ValidatorBase CreateDiskExistsValidator(HyperVCredential credential, string path)
        {
            // The disk existence check is added after the whole role chain, not used alone.
            return CreateRoleIsInstalledValidator(credential)
                .Combine(new HyperVDiskExistsValidator(credential, _wmiWrapperFactory, path));
        }

        public ValidatorBase CreateHyperVUefiPartitionValidator(HyperVCredential credential, BiosType biosType)
        {
            return new HyperVUefiPartitionValidator(biosType, credential, _wmiWrapperFactory);
        }
    }
}
