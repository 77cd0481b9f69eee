/*
 * Settings of the export queue service, stored and serialized as a data contract.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    [DataContract(Name = "exportQueueServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportQueueServiceConfiguration
    {
        public ExportQueueServiceConfiguration()
        {
            // With the default of 1, exports run one at a time unless a stored setting raises the
            // limit.
            MaxConcurrentExports = 1;
        }

        /// <summary>How many exports run at a time.</summary>
        [DataMember(Name = "maxConcurrentExports")]
        public uint MaxConcurrentExports { get; set; }
    }
}
