using System.CodeDom.Compiler;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    #region Generated O3ERemoteOpCodes
    /// <summary>
    /// This class specifies remote opcodes used in O3ERemote RPC protocol.
    /// This file is generated using code from O3E!
    /// DO NOT MODIFY.
    /// </summary>
    [GeneratedCode("None", "1.0.0.0")]
    public enum O3ERemoteOpCodes
    {
        /// <summary>
        /// Op code unknown
        /// </summary>
        O3ERemoteUnknownOp = 0,

        /// <summary>
        /// Op for Connection negotiation
        /// </summary>
        O3ERemoteNegotiate = 1,

        /// <summary>
        /// Op for scid read
        /// </summary>
        O3ERemoteRead = 2,

        /// <summary>
        /// Op for scid write
        /// </summary>
        O3ERemoteWrite = 3,

        /// <summary>
        /// Op for scid abort
        /// </summary>
        O3ERemoteAbort = 4,

        /// <summary>
        /// Op for scid flush
        /// </summary>
        O3ERemoteFlush = 5,

        /// <summary>
        /// Op for telling the source client to replicate a file
        /// </summary>
        O3ERemoteReplicate = 6,

        /// <summary>
        /// Op for create scid
        /// </summary>
        O3ERemoteCreateScid = 7,

        /// <summary>
        /// Op to construct the blockmap at the destination
        /// </summary>
        O3ERemoteMakeBlockmap = 8,

        /// <summary>
        /// Op to write a chunk
        /// </summary>
        O3ERemoteWriteChunk = 9,

        /// <summary>
        /// Op to get hash info about a chunk
        /// </summary>
        O3ERemoteGetChunkInfo = 10,

        /// <summary>
        /// Op to commit a file replicated to destination
        /// </summary>
        O3ERemoteCommitFile = 11,

        /// <summary>
        /// Op to abort a file replicated to destination
        /// </summary>
        O3ERemoteAbortFile = 12,

        /// <summary>
        /// Op to get transaction ID
        /// </summary>
        O3ERemoteGetTxnId = 13,

        /// <summary>
        /// Op to commit a transaction
        /// </summary>
        O3ERemoteCommitTxn = 14,

        /// <summary>
        /// Op to abort a transaction
        /// </summary>
        O3ERemoteAbortTxn = 15,

        /// <summary>
        /// Op to flush a transaction
        /// </summary>
        O3ERemoteFlushTxn = 16,

        /// <summary>
        /// Op to send client stats, for management UI use
        /// </summary>
        O3ERemoteClientStats = 17,

        /// <summary>
        /// Op to get the replicated image fd
        /// </summary>
        O3ERemoteReplicationGetFd = 18,

        /// <summary>
        /// Op to authenticate host request
        /// </summary>
        O3ERemoteAuthenticate = 19,

        /// <summary>
        /// Op to challenge host request
        /// </summary>
        O3ERemoteChallenge = 20,

        /// <summary>
        /// Total number of opcodes
        /// </summary>
        O3ERemoteMaxOps = 21
    }
    #endregion
}
