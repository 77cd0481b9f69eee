/*
 * Builds the VMware path validator for an export target. Each call gets a fresh virtual standby
 * validator from the helper factory, so the path is checked against the agent's standby location
 * as well as the validator's own rules.
 */
using System;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation;

namespace Replay.Core.Implementation.Export.Validation.VMWare
{
    public class VMWareValidationFactory : IVMWareValidationFactory
    {
        private readonly IVirtualStandbyValidationHelperFactory _virtualStandbyValidationHelperFactory;

        public VMWareValidationFactory(IVirtualStandbyValidationHelperFactory virtualStandbyValidationHelperFactory)
        {
            _virtualStandbyValidationHelperFactory = virtualStandbyValidationHelperFactory;
        }

        public ValidatorBase CreateVirtualMachinePathValidator(string path, Guid agentId)
        {
            var validator = _virtualStandbyValidationHelperFactory.CreateVirtualStandbyValidator();
            return new VMWareVirtualMachinePathValidator(validator, path, agentId);
        }
    }
}
