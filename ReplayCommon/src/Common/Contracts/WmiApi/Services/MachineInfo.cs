using System.Globalization;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using WCFClientBase;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// A machine that an agent is deployed to (or checked on): its address, account, system and ports,
    /// and why its validation failed.
    /// </summary>
    [DataContract(Name = "machineInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MachineInfo
    {
        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }

        [DataMember(Name = "operatingSystem")]
        public OperatingSystemFamily OperatingSystem { get; set; }

        /// <summary>The agent's port.</summary>
        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "sshPort")]
        public uint SshPort { get; set; }

        [DataMember(Name = "isValidationFailed")]
        public bool IsValidationFailed { get; set; }

        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }

        /// <summary>Names the machine in caches: its host name and user name.</summary>
        public string Key
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}|{1}",
                    (HostName ?? string.Empty).ToUpperInvariant(),
                    Credentials == null ? string.Empty : Credentials.UserName);
            }
        }
    }
}
