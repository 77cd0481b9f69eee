using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// The steps of a deploy of the agent to a machine; a request combines the steps it asks for.
    /// </summary>
    [Flags]
    [DataContract(Name = "deployAction", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum DeployAction
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        RemoveOldAgentProduct = 1,

        [EnumMember]
        InstallAgent = 2,

        [EnumMember]
        InstallNewAgentProduct = 4,

        [EnumMember]
        UpgradeAgent = 8,

        [EnumMember]
        UninstallAgent = 16,

        [EnumMember]
        Reboot = 32,

        [EnumMember]
        WaitingRebootToComplete = 64,

        [EnumMember]
        WaitForServiceAvailable = 128,

        [EnumMember]
        RegisterAgentInCore = 256,

        [EnumMember]
        ProtectAgent = 512,

        [EnumMember]
        UpgradeAndRebootCanBeDelayed = 1024,

        /// <summary>Install (or upgrade) the agent.</summary>
        [EnumMember]
        Install = 2048,

        /// <summary>Remove the agent.</summary>
        [EnumMember]
        Uninstall = 4096,

        /// <summary>An install that other work waits for; it is an install too.</summary>
        [EnumMember]
        InstallCritical = Install | 8192,
    }
}
