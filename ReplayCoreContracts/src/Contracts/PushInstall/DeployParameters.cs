using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// What one deploy of the agent to one machine does, and where.
    /// </summary>
    public class DeployParameters
    {
        public DeployParameters()
        {
            ProtectionGroupConfigurations = new AgentProtectionGroupConfigurationCollection();
        }

        public DeployAction DeployAction { get; set; }

        public string HostName { get; set; }

        public string DisplayName { get; set; }

        public BaseCredentials Credentials { get; set; }

        /// <summary>Gets or sets the port the agent serves on.</summary>
        public int Port { get; set; }

        public uint SshPort { get; set; }

        /// <summary>Gets or sets the id of the agent, known once it answers.</summary>
        public Guid AgentId { get; set; }

        /// <summary>Gets or sets the product code of an older agent product to remove first.</summary>
        public string RemoveProductId { get; set; }

        public Version InstalledProductVersion { get; set; }

        /// <summary>Gets or sets the id of the job that runs the deploy.</summary>
        public Guid InstallJobId { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public AgentProtectionStorageConfiguration ProtectionStorageConfiguration { get; set; }

        public ProtectionPauseConfiguration PauseConfiguration { get; set; }

        public AgentProtectionGroupConfigurationCollection ProtectionGroupConfigurations { get; private set; }

        public bool FillWithDefaultProtectionConfiguration { get; set; }

        public bool IgnoreXPDriversReboot { get; set; }

        public bool ResumeProtectionAfterUpgrade { get; set; }
    }
}
