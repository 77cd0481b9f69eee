using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Opens a session in which the target repository writes the snapshot file directly (both
    /// Cores keep their recovery points in O3E repositories).
    /// </summary>
    [Serializable]
    [DataContract(Name = "startO3EDirectVolumeImageReplicationSessionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StartO3EDirectVolumeImageReplicationSessionRequest : StartVolumeImageReplicationSessionRequest
    {
    }
}
