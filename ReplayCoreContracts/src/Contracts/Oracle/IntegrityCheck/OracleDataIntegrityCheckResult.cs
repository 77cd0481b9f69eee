/*
 * Holds the outcome of an Oracle data integrity check: the raw output as text, processed and
 * failed block counts per block kind, counts of empty, marked-corrupt, influx and encrypted
 * blocks, and the last file integrity state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    /// <summary>
    /// This is a struct, so each assignment or property read copies all sixteen members. Changing a
    /// member on such a copy leaves the stored result as it was.
    /// </summary>
    [DataContract(Name = "oracleDataIntegrityCheckResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public struct OracleDataIntegrityCheckResult
    {
        /// <summary>
        /// The Order values fix the element order on the wire. A new member should take Order 17 or
        /// above so the existing members keep their positions.
        /// </summary>
        [DataMember(Name = "rawOutput", Order = 1)]
        public string RawOutput { get; set; }

        [DataMember(Name = "totalPagesExamined", Order = 2)]
        public long TotalPagesExamined { get; set; }

        [DataMember(Name = "dataBlockProcessed", Order = 3)]
        public long DataBlockProcessed { get; set; }

        [DataMember(Name = "dataBlockFailed", Order = 4)]
        public long DataBlockFailed { get; set; }

        [DataMember(Name = "indexBlockProcessed", Order = 5)]
        public long IndexBlockProcessed { get; set; }

        [DataMember(Name = "indexBlockFailed", Order = 6)]
        public long IndexBlockFailed { get; set; }

        [DataMember(Name = "lobBlockProcessed", Order = 7)]
        public long LobBlockProcessed { get; set; }

        [DataMember(Name = "lobBlockFailed", Order = 8)]
        public long LobBlockFailed { get; set; }

        [DataMember(Name = "segBlockProcessed", Order = 9)]
        public long SegBlockProcessed { get; set; }

        [DataMember(Name = "segBlockFailed", Order = 10)]
        public long SegBlockFailed { get; set; }

        /// <summary>
        /// Unlike the data, index, LOB and segment pairs above, OtherBlockProcessed has no matching
        /// failed count.
        /// </summary>
        [DataMember(Name = "otherBlockProcessed", Order = 11)]
        public long OtherBlockProcessed { get; set; }

        [DataMember(Name = "emptyBlockCount", Order = 12)]
        public long EmptyBlockCount { get; set; }

        [DataMember(Name = "markedCorruptBlockCount", Order = 13)]
        public long MarkedCorruptBlockCount { get; set; }

        [DataMember(Name = "influxBlockCount", Order = 14)]
        public long InfluxBlockCount { get; set; }

        [DataMember(Name = "encryptedBlockCount", Order = 15)]
        public long EncryptedBlockCount { get; set; }

        [DataMember(Name = "lastFileIntegrityState", Order = 16)]
        public FileIntegrityState LastFileIntegrityState { get; set; }
    }
}
