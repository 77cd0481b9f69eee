/*
 * Carries one Win32_Service entry as a serializable data contract, the shape GetServiceInfo
 * returns. It holds the service's state and start mode as the State and StartMode enums.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// A Windows service as Win32_Service reports it.
    /// </summary>
    [DataContract(Name = "serviceInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ServiceInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "state")]
        public State State { get; set; }

        /// <summary>
        /// A plain flag, while State also gives pending steps such as StopPending.
        /// </summary>
        [DataMember(Name = "started")]
        public bool Started { get; set; }

        [DataMember(Name = "startMode")]
        public StartMode StartMode { get; set; }

        /// <summary>
        /// The command line of the service's executable, which may be quoted and carry arguments.
        /// </summary>
        [DataMember(Name = "pathName")]
        public string PathName { get; set; }
    }
}
