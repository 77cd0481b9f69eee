using System.CodeDom.Compiler;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    #region Generated ReplicationOpCodes
    /// <summary>
    /// This class specifies opcodes used in Ost Replication RPC 'ReplicationRestApi'.
    /// This file is generated.
    /// DO NOT MODIFY.
    /// </summary>
    [GeneratedCode("None", "1.0.0.0")]
    public enum ReplicationOpCodes
    {
        /// <summary>
        /// Op code unknown
        /// </summary>
        ReplicationUnknownOp = 0,

        /// <summary>
        /// Negotiation op
        /// </summary>
        ReplicationNegotiate,

        /// <summary>
        /// Op to create a scid
        /// </summary>
        ReplicationCreateScid,

        /// <summary>
        /// Op to construct blockmap at the target
        /// </summary>
        ReplicationMakeBlockmap,

        /// <summary>
        /// Op to write a chunk of data given byte codes.
        /// </summary>
        ReplicationWriteChunk,

        /// <summary>
        /// Op to push blockmap to source daemon.
        /// </summary>
        ReplicationResendBlockmap,

        /// <summary>
        /// Op to get chunk info for replication
        /// </summary>
        ReplicationGetChunkInfo,

        /// <summary>
        /// Op to commit file replicated to target.
        /// </summary>
        ReplicationCommitFile,

        /// <summary>
        /// Op to abort file replicated to target.
        /// </summary>
        ReplicationAbortFile,

        /// <summary>
        /// Op to send a stats buffer to target.
        /// </summary>
        ReplicationStatsInfo,

        /// <summary>
        /// Op to get transaction id.
        /// </summary>
        ReplicationGetTxnId,

        /// <summary>
        /// Op to commit transaction.
        /// </summary>
        ReplicationCommitTxn,

        /// <summary>
        /// Op to abort transaction.
        /// </summary>
        ReplicationAbortTxn,

        /// <summary>
        /// Op to exchange connection keys
        /// </summary>
        ReplicationKeyExchange,

        /// <summary>
        /// Op to write a chunk of raw data.
        /// </summary>
        ReplicationWriteRawChunk,

        /// <summary>
        /// Op to flush a transaction to disk
        /// </summary>
        ReplicationFlushTxn,

        /// <summary>
        /// Total number of opcodes
        /// </summary>
        ReplicationMaxOps
    }
    #endregion
}
