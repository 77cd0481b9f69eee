using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual
{
    [DataContract(Name = "virtualApplianceServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceServiceConfiguration
    {
        public VirtualApplianceServiceConfiguration()
        {
            DiskInfoCacheTimeout = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// Whether the cached disk metadata of the appliance is read again when it expires (else it is only dropped).
        /// </summary>
        [DataMember(Name = "autoRefreshCacheOnExpire")]
        public bool AutoRefreshCacheOnExpire { get; set; }

        /// <summary>
        /// How long the disk metadata of the appliance stays cached.
        /// </summary>
        [DataMember(Name = "diskInfoCacheTimeout")]
        public TimeSpan DiskInfoCacheTimeout { get; set; }
    }
}
