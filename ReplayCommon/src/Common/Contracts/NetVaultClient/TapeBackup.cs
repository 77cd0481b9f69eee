using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// A backup held on tape, looked up by Id through GetSnapshot. Its Id is what RunRestoreJob
    /// takes as backupId.
    /// </summary>
    [DataContract(Name = "tapeBackup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TapeBackup
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "creationDate")]
        public DateTime CreationDate { get; set; }

        [DataMember(Name = "dataSize")]
        public ulong DataSize { get; set; }
    }
}
