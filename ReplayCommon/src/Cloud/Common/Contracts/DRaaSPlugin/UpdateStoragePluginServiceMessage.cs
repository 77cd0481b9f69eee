using System;
using System.Runtime.Serialization;

using Cloud.Common.Contracts.Common;

namespace Cloud.Common.Contracts.DRaaSPlugin
{
    /// <summary>
    /// The cloud asks the Core to install a new storage plugin from the given address.
    /// </summary>
    [Serializable]
    [DataContract(Name = "updateStoragePluginServiceMessage", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateStoragePluginServiceMessage : CloudMessage
    {
        [DataMember(Name = "pluginInstallerAddress")]
        public string PluginInstallerAddress { get; set; }
    }
}
