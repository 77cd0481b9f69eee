/*
 * Holds the whole request for the appliance's first-time setup job, with one property per setting.
 * It extends BackgroundJobRequest, so it travels as a background job request. FtbuConfiguration
 * keeps a copy of it for the run after a reboot, and IFtbuApplianceService.ForceBasicFtbuSetup
 * accepts it directly.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.OperatingSystem;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Emails;
using Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email;
using Replay.Core.Contracts.Snmp;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// What the appliance's first-time setup job does: the storage to provision, the host name and domain, SNMP, e-mail
    /// alerts, remote access, the firewall, the browser's enhanced security, the proxy, Windows Backup, and the page to
    /// open after the reboot. A setting left null is not changed.
    /// </summary>
    [DataContract(Name = "basicFtbuSetupRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BasicFtbuSetupRequest : BackgroundJobRequest
    {
        /// <summary>
        /// This flag sits next to the storage fields, but setting it does not clear or check
        /// RepositoryRequest and VirtualStandbyDiskSize within this type.
        /// </summary>
        [DataMember(Name = "skipProvisioning")]
        public bool SkipProvisioning { get; set; }

        [DataMember(Name = "repositoryRequest")]
        public RepositoryCreationOrExtendRequest RepositoryRequest { get; set; }

        /// <summary>
        /// The size is unsigned, so it is never negative, and it reads 0 when the sender supplies
        /// no value.
        /// </summary>
        [DataMember(Name = "virtualStandbyDiskSize")]
        public ulong VirtualStandbyDiskSize { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "domainName")]
        public string DomainName { get; set; }

        /// <summary>
        /// These credentials go with DomainName, but this type does not require them when a domain
        /// is given.
        /// </summary>
        [DataMember(Name = "domainAdminCredentials")]
        public BaseCredentials DomainAdminCredentials { get; set; }

        /// <summary>
        /// This and the next property are two separate SNMP settings of different types, one for
        /// the system agent and one for the software's own agent.
        /// </summary>
        [DataMember(Name = "systemSnmpAgentConfiguration")]
        public SystemSnmpAgentConfiguration SystemSnmpAgentConfiguration { get; set; }

        [DataMember(Name = "softwareSnmpAgentConfiguration")]
        public SnmpConfiguration SoftwareSnmpAgentConfiguration { get; set; }

        [DataMember(Name = "smtpSettings")]
        public SmtpServerSettings SmtpSettings { get; set; }

        /// <summary>
        /// The recipient address, kept beside the SMTP server settings above it.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public EmailAddress EmailAddress { get; set; }

        /// <summary>
        /// Each of these three flags is a bool?, so true and false are both explicit choices and
        /// only null means no value was sent.
        /// </summary>
        [DataMember(Name = "remoteAccessState")]
        public bool? RemoteAccessState { get; set; }

        [DataMember(Name = "windowsFirewallState")]
        public bool? WindowsFirewallState { get; set; }

        [DataMember(Name = "internetExplorerEnhancementState")]
        public bool? InternetExplorerEnhancementState { get; set; }

        [DataMember(Name = "proxyServerSettings")]
        public ProxyServerSettings ProxyServerSettings { get; set; }

        [DataMember(Name = "windowsBackupConfiguration")]
        public WindowsBackupSchedulingConfiguration WindowsBackupConfiguration { get; set; }

        [DataMember(Name = "afterRebootOpenUrl")]
        public string AfterRebootOpenUrl { get; set; }
    }
}
