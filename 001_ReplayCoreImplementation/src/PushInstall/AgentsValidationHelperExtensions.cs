using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    /// The agent checks of a machine to push-install to.
    /// </summary>
    public static class AgentsValidationHelperExtensions
    {
        /// <summary>
        /// Checks the machine as an agent to be deployed (its address, credentials, and that it is
        /// not this Core); a machine that fails is marked failed with the reason, nothing is thrown.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The reason is kept on the machine")]
        public static void ValidateAgentPushInstallMachine(this IAgentsValidationHelper agentsValidationHelper, MachineInfo machine)
        {
            try
            {
                var descriptor = AgentDescriptor.GetProtectedAgentDescriptor(
                    machine.Credentials == null ? null : machine.Credentials.UserName,
                    machine.Credentials == null ? null : machine.Credentials.PasswordDecrypted,
                    machine.DisplayName,
                    machine.HostName,
                    (uint)machine.Port,
                    machine.SshPort);
                agentsValidationHelper.ValidateAgentCreationParametersForDeploy(descriptor, CancellationToken.None);
            }
            catch (Exception e)
            {
                machine.IsValidationFailed = true;
                machine.FailureReason = new WCFClientBase.ServerError(e);
            }
        }
    }
}
