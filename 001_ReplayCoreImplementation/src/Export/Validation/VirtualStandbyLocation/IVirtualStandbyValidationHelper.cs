/*
 * Declares one void validation of a location string for a given agent Guid.
 */
using System;

namespace Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation
{
    public interface IVirtualStandbyValidationHelper
    {
        void ValidateVirtualStandbyLocation(string location, Guid agentId);
    }
}
