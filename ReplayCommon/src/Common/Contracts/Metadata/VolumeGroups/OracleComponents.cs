using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// The Oracle instances of a machine's metadata whose database has a data, log or control file on a volume.
    /// </summary>
    [DataContract(Name = "oracleComponents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleComponents
    {
        public OracleComponents()
        {
            Instances = new List<OracleInstanceComponent>();
        }

        [DataMember(Name = "instances")]
        public List<OracleInstanceComponent> Instances { get; set; }
    }
}
