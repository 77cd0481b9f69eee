/*
 * Picks the service State to use for an agent on a given machine.
 */
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Core.Contracts.PushInstall;

namespace Replay.Core.Implementation.PushInstall
{
    public interface IAgentServiceStateSelector
    {
        State SelectAgentServiceState(MachineInfo machine);
    }
}
