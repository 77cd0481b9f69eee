using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteCoreConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreConfiguration
    {
        public RemoteCoreConfiguration()
        {
            CreationDate = DateTime.UtcNow;
        }

        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "creationDate")]
        public DateTime CreationDate { get; set; }
        
        /// <summary>
        /// When the partner was added; entries stored before the date was kept count as the oldest.
        /// </summary>
        public DateTime CreatedDate()
        {
            return CreationDate;
        }
    }
}
