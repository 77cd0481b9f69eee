using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume named by its GUID name alone.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeGuidName
    {
        [DataMember]
        public string GuidName { get; set; }
    }
}
