/*
 * Creates a ValidatorBase for a virtual machine path string paired with an agent Guid.
 */
using Replay.Core.Contracts;
using Replay.Core.Contracts.Validation;
using System;

namespace Replay.Core.Implementation.Export.Validation.VMWare
{
    public interface IVMWareValidationFactory
    {
        ValidatorBase CreateVirtualMachinePathValidator(string path, Guid agentId);
    }
}
