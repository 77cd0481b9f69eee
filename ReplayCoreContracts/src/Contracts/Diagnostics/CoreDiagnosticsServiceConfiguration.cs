/*
 * Settings of the core diagnostics service, with the appliance status check every five minutes
 * unless set otherwise.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Diagnostics
{
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class CoreDiagnosticsServiceConfiguration
    {
        public CoreDiagnosticsServiceConfiguration()
        {
            // DataContractSerializer does not run this constructor, so a payload missing the
            // member gives TimeSpan.Zero.
            ApplianceStatusCheckInterval = TimeSpan.FromMinutes(5);
        }

        [DataMember]
        public TimeSpan ApplianceStatusCheckInterval { get; set; }
    }
}
