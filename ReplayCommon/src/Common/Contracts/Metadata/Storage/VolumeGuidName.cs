using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume named by its GUID name.
    /// </summary>
    [DataContract(Name = "volumeGuidName", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeGuidName
    {
        [DataMember(Name = "guidName")]
        public string GuidName { get; set; }
    }
}
