using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleDataIntegrityCheckResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public struct OracleDataIntegrityCheckResult
    {
        [DataMember(Name = "rawOutput")]
        public string RawOutput { get; set; }

        [DataMember(Name = "totalPagesExamined")]
        public long TotalPagesExamined { get; set; }

        [DataMember(Name = "dataBlockProcessed")]
        public long DataBlockProcessed { get; set; }

        [DataMember(Name = "dataBlockFailed")]
        public long DataBlockFailed { get; set; }

        [DataMember(Name = "indexBlockProcessed")]
        public long IndexBlockProcessed { get; set; }

        [DataMember(Name = "indexBlockFailed")]
        public long IndexBlockFailed { get; set; }

        [DataMember(Name = "lobBlockProcessed")]
        public long LobBlockProcessed { get; set; }

        [DataMember(Name = "lobBlockFailed")]
        public long LobBlockFailed { get; set; }

        [DataMember(Name = "segBlockProcessed")]
        public long SegBlockProcessed { get; set; }

        [DataMember(Name = "segBlockFailed")]
        public long SegBlockFailed { get; set; }

        [DataMember(Name = "otherBlockProcessed")]
        public long OtherBlockProcessed { get; set; }

        [DataMember(Name = "emptyBlockCount")]
        public long EmptyBlockCount { get; set; }

        [DataMember(Name = "markedCorruptBlockCount")]
        public long MarkedCorruptBlockCount { get; set; }

        [DataMember(Name = "influxBlockCount")]
        public long InfluxBlockCount { get; set; }

        [DataMember(Name = "encryptedBlockCount")]
        public long EncryptedBlockCount { get; set; }

        [DataMember(Name = "lastFileIntegrityState")]
        public FileIntegrityState LastFileIntegrityState { get; set; }
    }
}
