/*
 * Holds the serializable result of checking one volume image for one agent: its display name, the
 * agent ID, an optional check error and the failed DVM record reports. ToString turns these into a
 * short newline-separated text summary.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using WCFClientBase;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    [DataContract(Name = "volumeImageCheckReport", Namespace = "http://ralridor.example/management/api/2010/05")]
    public class VolumeImageCheckReport
    {
        public VolumeImageCheckReport()
        {
            // Starting with an empty collection lets ToString call Any() on an instance built in
            // code without a null check.
            this.FailedDvmRecordReports = new Collection<FailedDvmRecordReport>();
        }

        [DataMember(Name = "volumeImageDisplayName")]
        public string VolumeImageDisplayName { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "checkError")]
        public ServerError CheckException { get; set; }

        [DataMember(Name = "failedDvmRecordReports")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Serialization")]
        public Collection<FailedDvmRecordReport> FailedDvmRecordReports { get; set; }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Agent ID: {0}\n", this.AgentId);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Display name: {0}\n", this.VolumeImageDisplayName); 

            if (this.FailedDvmRecordReports.Any())
            {
                // Only the number of failed records is written, not the contents of each report.
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Failed DVM records count:\n{0}\n", this.FailedDvmRecordReports.Count);                
            }

            if (this.CheckException != null)
            {
                // The error is written using its own ToString output.
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Volume image check error:\n{0}\n", this.CheckException); 
            }
            
            // The success line appears only when there are no failed records and no error. For
            // example, two failed records and no error produce just the agent, name and count
            // lines.
            if (!this.FailedDvmRecordReports.Any() && this.CheckException == null)
            {
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Volume image have passed check successfully");
            }

            return stringBuilder.ToString();
        }
    }
}
