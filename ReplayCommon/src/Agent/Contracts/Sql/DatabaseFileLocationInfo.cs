using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Sql
{
    /// <summary>
    /// Where a file of a SQL database of a recovery point lies: the volume image (and its epoch) that
    /// holds it and the path of the file on that image, as the agent's attachability check needs it.
    /// </summary>
    [DataContract(Name = "databaseFileLocationInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DatabaseFileLocationInfo
    {
        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "databaseName")]
        public string DatabaseName { get; set; }

        [DataMember(Name = "pathOnVolumeImage")]
        public string PathOnVolumeImage { get; set; }

        [DataMember(Name = "volumeImageId")]
        public string VolumeImageId { get; set; }

        [DataMember(Name = "epoch")]
        public uint Epoch { get; set; }
    }
}
