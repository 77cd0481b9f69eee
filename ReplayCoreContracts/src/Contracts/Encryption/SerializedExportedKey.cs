/*
 * An exported key as a single byte array, produced by ExportKeySerialized and accepted by the
 * ImportKey overloads that take it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    [Serializable]
    [DataContract(Name = "serializedExportedKey", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SerializedExportedKey
    {
        [DataMember(Name = "bytes")]
        public byte[] Bytes { get; set; }
    }
}
