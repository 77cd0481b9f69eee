/*
 * Holds the transfer settings of one protected machine, with defaults set in the constructor, and
 * defines value equality over them. IsDefault builds a fresh instance and compares against it, so
 * it depends on the constructor and Equals agreeing. Equals compares excluded writers by their ids
 * in sorted order, so the order of the list and the writers' other fields do not matter, and a
 * null list counts as empty. GetHashCode uses only four fields, which still keeps equal objects
 * hashing alike.
 */
using System;
using Replay.Common.Contracts.Transfer;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Linq;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// The transfer settings of one protected machine.
    /// </summary>
    [DataContract(Name = "agentTransferConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentTransferConfiguration
    {
        /// <summary>
        /// The id of the VSS writer for Automated System Recovery.
        /// </summary>
        public static readonly Guid AsrWriterId = new Guid("be000cbe-11fe-4426-9c58-531aa6355fc4");

        /// <summary>
        /// The id of the Oracle VSS writer.
        /// </summary>
        public static readonly Guid OracleVssWriterId = new Guid("a6ad56c2-b509-4e6c-bb19-49d8f43532f0");

        /// <summary>
        /// These values are what IsDefault counts as default, so changing one changes which stored
        /// configurations count as default. Deserialized instances skip this constructor, and any
        /// member missing from the message arrives as zero, false or null.
        /// </summary>
        public AgentTransferConfiguration()
        {
            Priority = 5;
            MaxConcurrentStreams = 8;
            MaxConcurrentWrites = 8;
            // Zero here is a real default value, not a missing one, and a configuration with any
            // other value is not default.
            MaxConcurrentDirectToTargetWrites = 0;
            MaxTransferQueueDepth = 64;
            InitialQueueSize = 8;
            MaxRetries = 3;
            MaxSegmentSize = 8192;
            TransferDataServerPort = 8009;
            NetworkReadTimeout = TimeSpan.FromMinutes(10);
            NetworkWriteTimeout = TimeSpan.FromMinutes(10);
            SnapshotTimeout = TimeSpan.FromMinutes(10);
            CleanSnapshotTimeout = TimeSpan.FromMinutes(10);
            TransferTimeout = TimeSpan.FromMinutes(10);
            CombineRequests = true;
            // ClientSideDeduplication is nullable but starts as false, not null, so a
            // configuration holding null here is not default.
            ClientSideDeduplication = false;
            // The excluded writer list starts empty, and Equals treats a null list the same as
            // this empty one.
            ExcludedWriterIds = new Collection<ExcludedWriter>();
        }

        [DataMember(Name = "priority")]
        public int Priority { get; set; }

        [DataMember(Name = "maxConcurrentStreams")]
        public uint MaxConcurrentStreams { get; set; }

        [DataMember(Name = "maxConcurrentWrites")]
        public uint MaxConcurrentWrites { get; set; }

        [DataMember(Name = "maxConcurrentDirectToTargetWrites")]
        public uint MaxConcurrentDirectToTargetWrites { get; set; }

        [DataMember(Name = "maxTransferQueueDepth")]
        public uint MaxTransferQueueDepth { get; set; }

        [DataMember(Name = "initialQueueSize")]
        public uint InitialQueueSize { get; set; }

        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }

        [DataMember(Name = "maxSegmentSize")]
        public ulong MaxSegmentSize { get; set; }

        [DataMember(Name = "transferDataServerPort")]
        public uint TransferDataServerPort { get; set; }

        [DataMember(Name = "networkReadTimeout")]
        public TimeSpan NetworkReadTimeout { get; set; }

        [DataMember(Name = "networkWriteTimeout")]
        public TimeSpan NetworkWriteTimeout { get; set; }

        [DataMember(Name = "snapshotTimeout")]
        public TimeSpan SnapshotTimeout { get; set; }

        [DataMember(Name = "cleanSnapshotTimeout")]
        public TimeSpan CleanSnapshotTimeout { get; set; }

        [DataMember(Name = "transferTimeout")]
        public TimeSpan TransferTimeout { get; set; }

        [DataMember(Name = "enableVerification")]
        public bool EnableVerification { get; set; }

        [DataMember(Name = "combineRequests")]
        public bool CombineRequests { get; set; }

        [DataMember(Name = "clientSideDeduplication")]
        public bool? ClientSideDeduplication { get; set; }

        [DataMember(Name = "enableCloudTransfer")]
        public bool EnableCloudTransfer { get; set; }

        [DataMember(Name = "enableDirectToTargetTransfer")]
        public bool EnableDirectToTargetTransfer { get; set; }

        [DataMember(Name = "isTransferEncrypted")]
        public bool IsTransferEncrypted { get; set; }

        [DataMember(Name = "useDefaultMaxRetries")]
        public bool UseDefaultMaxRetries { get; set; }

        [DataMember(Name = "excludedWriterIds")]
        public Collection<ExcludedWriter> ExcludedWriterIds { get; set; }

        /// <summary>
        /// True when every setting still has the value a new configuration gets.
        /// </summary>
        public bool IsDefault()
        {
            // Example: after Priority is set to 6, the first comparison in Equals fails against a
            // fresh instance, so IsDefault returns false.
            return Equals(new AgentTransferConfiguration());
        }

        public override bool Equals(object obj)
        {
            var other = obj as AgentTransferConfiguration;
            // The as cast gives null both for null and for an object of another type, so both
            // cases return false here.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The comparisons short-circuit on the first setting that differs. Writer lists
            // compare by sorted ids: [B, A] equals [A, B], but [A, A] does not equal [A], because
            // duplicates are kept. The nullable ClientSideDeduplication uses lifted equality, so
            // null matches only null.
            return Priority == other.Priority
                   && MaxConcurrentStreams == other.MaxConcurrentStreams
                   && MaxConcurrentWrites == other.MaxConcurrentWrites
                   && MaxConcurrentDirectToTargetWrites == other.MaxConcurrentDirectToTargetWrites
                   && MaxTransferQueueDepth == other.MaxTransferQueueDepth
                   && InitialQueueSize == other.InitialQueueSize
                   && MaxRetries == other.MaxRetries
                   && MaxSegmentSize == other.MaxSegmentSize
                   && TransferDataServerPort == other.TransferDataServerPort
                   && NetworkReadTimeout == other.NetworkReadTimeout
                   && NetworkWriteTimeout == other.NetworkWriteTimeout
                   && SnapshotTimeout == other.SnapshotTimeout
                   && CleanSnapshotTimeout == other.CleanSnapshotTimeout
                   && TransferTimeout == other.TransferTimeout
                   && EnableVerification == other.EnableVerification
                   && CombineRequests == other.CombineRequests
                   && ClientSideDeduplication == other.ClientSideDeduplication
                   && EnableCloudTransfer == other.EnableCloudTransfer
                   && EnableDirectToTargetTransfer == other.EnableDirectToTargetTransfer
                   && IsTransferEncrypted == other.IsTransferEncrypted
                   && (ExcludedWriterIds ?? new Collection<ExcludedWriter>()).Select(x => x.Id).OrderBy(x => x)
                       .SequenceEqual((other.ExcludedWriterIds ?? new Collection<ExcludedWriter>()).Select(x => x.Id).OrderBy(x => x));
        }

        public override int GetHashCode()
        {
            // Example with the defaults: 5 XOR 8 XOR 8192 XOR 8009 = 16196. Configurations that
            // differ only in, for example, a timeout share a hash, but equal configurations always
            // hash the same.
            return Priority.GetHashCode() ^ MaxConcurrentStreams.GetHashCode() ^ MaxSegmentSize.GetHashCode() ^ TransferDataServerPort.GetHashCode();
        }
    }
}
