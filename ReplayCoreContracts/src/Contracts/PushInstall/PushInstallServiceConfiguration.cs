using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// The settings of the push install of agents.
    /// </summary>
    [DataContract(Name = "pushInstallServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallServiceConfiguration
    {
        public PushInstallServiceConfiguration()
        {
            MaxParallelInstalls = 10;
            FailedReceiveTimeout = TimeSpan.FromMinutes(30);
            IsCoreAddressAutomaticallyDetermined = true;
            // The agent installer laid beside the Core by its setup (the push install reads it as its image and version).
            AgentInstallerPath = "AgentInstaller.exe";
        }

        /// <summary>Gets or sets the address the agents use to reach the Core.</summary>
        [DataMember(Name = "coreAddress")]
        public string CoreAddress { get; set; }

        [DataMember(Name = "isCoreAddressAutomaticallyDetermined")]
        public bool IsCoreAddressAutomaticallyDetermined { get; set; }

        /// <summary>Gets or sets how many machines are deployed to at once.</summary>
        [DataMember(Name = "maxParallelInstalls")]
        public int MaxParallelInstalls { get; set; }

        /// <summary>Gets or sets how long a deploy may go without a progress message before it fails.</summary>
        [DataMember(Name = "failedReceiveTimeout")]
        public TimeSpan FailedReceiveTimeout { get; set; }

        /// <summary>Gets or sets the agent installer, relative to the install path of the Core.</summary>
        [DataMember(Name = "agentInstallerPath")]
        public string AgentInstallerPath { get; set; }
    }
}
