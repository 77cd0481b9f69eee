/*
 * Extends MachineInfo with what a push install does on that machine: the DeployAction flags,
 * protection storage, pause and group settings, and upgrade options.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// A machine to deploy the agent to, and what to do there.
    /// </summary>
    [DataContract(Name = "pushInstallMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallMachine : MachineInfo
    {
        [DataMember(Name = "deployAction")]
        public DeployAction DeployAction { get; set; }

        [DataMember(Name = "ignoreXPDriversReboot")]
        public bool IgnoreXPDriversReboot { get; set; }

        [DataMember(Name = "protectionStorageConfiguration")]
        public AgentProtectionStorageConfiguration ProtectionStorageConfiguration { get; set; }

        [DataMember(Name = "pauseConfiguration")]
        public ProtectionPauseConfiguration PauseConfiguration { get; set; }

        [DataMember(Name = "protectionGroupConfigurations")]
        public Collection<AgentProtectionGroupConfiguration> ProtectionGroupConfigurations
        {
            // Creates the collection on first read, so the getter does not return null after a
            // null was set or when deserialization skipped the element. For example, setting null
            // and then reading yields a new empty collection, and items added to it are kept in
            // the field.
            get { return _protectionGroupConfigurations ?? (_protectionGroupConfigurations = new Collection<AgentProtectionGroupConfiguration>()); }
            set { _protectionGroupConfigurations = value; }
        }

        [DataMember(Name = "fillWithDefaultProtectionConfiguration")]
        public bool FillWithDefaultProtectionConfiguration { get; set; }

        [DataMember(Name = "resumeProtectionAfterUpgrade")]
        public bool ResumeProtectionAfterUpgrade { get; set; }

        /// <summary>
        /// This is the backing field for ProtectionGroupConfigurations. Read it only through the
        /// property so that the lazy creation applies.
        /// </summary>
        private Collection<AgentProtectionGroupConfiguration> _protectionGroupConfigurations;
    }
}
