using System.CodeDom.Compiler;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    #region Generated OstOpCodes
    /// <summary>
    /// This class specifies opcodes used in Ost Repository.
    /// This file is generated.
    /// DO NOT MODIFY.
    /// </summary>
    [GeneratedCode("None", "1.0.0.0")]
    public enum OstOpCodes
    {
        /// <summary>
        /// Dummy operation for No Operation
        /// </summary>
        OstNoOp = 0,

        /// <summary>
        /// Get the Image Info
        /// </summary>
        OstGetImgInfo = 1,

        /// <summary>
        /// Get the logical storage unit details
        /// </summary>
        OstGetLsuInfo,

        /// <summary>
        /// Set LSU info in target server
        /// </summary>
        OstSetLsuInfo,

        /// <summary>
        /// Open client to a server to establish session and
        /// returns a connection handle.
        /// </summary>
        OstOpenServer,

        /// <summary>
        /// Get server version
        /// </summary>
        OstGetVersion,

        /// <summary>
        /// Open file and return a file descriptor.
        /// </summary>
        OstOpenFile,

        /// <summary>
        /// Create new file and return a file descriptor.
        /// </summary>
        OstCreateFile,

        /// <summary>
        /// Write a chunk of data to a file at a specified offset
        /// </summary>
        OstWriteFile,

        /// <summary>
        /// Read a chunk of data from a file at a specified offset
        /// </summary>
        OstReadFile,

        /// <summary>
        /// Start replication to server
        /// </summary>
        OstReplicateFile,

        /// <summary>
        /// Close a file that was opened or created.
        /// </summary>
        OstCloseFile,

        /// <summary>
        /// Delete a file
        /// </summary>
        OstUnlinkFile,

        /// <summary>
        /// Open a directory and return a file descriptor.
        /// </summary>
        OstOpenDir,

        /// <summary>
        /// Read a directory entry.
        /// </summary>
        OstReadDir,

        /// <summary>
        /// Close a directory
        /// </summary>
        OstCloseDir,

        /// <summary>
        /// Clone a file to a new filename
        /// </summary>
        OstClone,

        /// <summary>
        /// Abort replication of data
        /// </summary>
        OstAbort,

        /// <summary>
        /// Flush dirty cache to disk for release
        /// </summary>
        OstFlush,

        /// <summary>
        /// Truncate file
        /// </summary>
        OstTruncate,

        /// <summary>
        /// List LSUs in the Img
        /// </summary>
        OstListLsu,

        /// <summary>
        /// New RPC for replication ImageAgent
        /// </summary>
        OstReplicationServerSetup,

        /// <summary>
        /// Close a server connection
        /// </summary>
        OstCloseServer,

        /// <summary>
        /// Get authentication data for directory service
        /// </summary>
        OstGetAuthData,

        /// <summary>
        /// Send client stats to receiving server for aggregation.
        /// </summary>
        OstSendClientStats,

        /// <summary>
        /// Send a client event message, for logging
        /// reporting at the server side.
        /// </summary>
        OstClientEvent,

        /// <summary>
        /// Create new directory.
        /// </summary>
        OstMakeDir,

        /// <summary>
        /// Remove directory.
        /// </summary>
        OstRemoveDir,

        /// <summary>
        /// Access a file or directory.
        /// </summary>
        OstAccess,

        /// <summary>
        /// Rename a file or directory
        /// </summary>
        OstRename,

        /// <summary>
        /// GetScid for a given offset.
        /// </summary>
        OstGetScid,

        /// <summary>
        /// Read a directory entry, stat attributes also returned.
        /// </summary>
        OstReadDirPlus,

        /// <summary>
        /// Create a storage group.
        /// </summary>
        OstCreateSg,

        /// <summary>
        /// Remove a storage group.
        /// </summary>
        OstRemoveSg,

        /// <summary>
        /// Update a storage group config.
        /// </summary>
        OstUpdateSgConfig,

        /// <summary>
        /// Get a storage group config
        /// </summary>
        OstGetSgConfig,

        /// <summary>
        /// Get storage group Id from name.
        /// </summary>
        OstSgId,

        /// <summary>
        /// Open a storage group
        /// </summary>
        OstOpenSg,

        /// <summary>
        /// Close a storage group
        /// </summary>
        OstCloseSg,

        /// <summary>
        /// Get storage group stats
        /// </summary>
        OstGetSgStats,

        /// <summary>
        /// Create a backing device.
        /// </summary>
        OstCreateDevice,

        /// <summary>
        /// Remove a backing device.
        /// </summary>
        OstRemoveDevice,

        /// <summary>
        /// Update a device config.
        /// </summary>
        OstUpdateDeviceConfig,

        /// <summary>
        /// Get Device config.
        /// </summary>
        OstGetDeviceConfig,

        /// <summary>
        /// Get device stats
        /// </summary>
        OstGetDeviceStats,

        /// <summary>
        /// List Storage Groups
        /// </summary>
        OstListSg,

        /// <summary>
        /// Get storage group cleaner stats.
        /// </summary>
        OstGetCleanerStats,

        /// <summary>
        /// Get attributes of file atomically
        /// </summary>
        OstGetAttributes,

        /// <summary>
        /// Add system user name and password.
        /// </summary>
        OstAddUser,

        /// <summary>
        /// Delete a system user and password.
        /// </summary>
        OstDeleteUser,

        /// <summary>
        /// Change a system user password.
        /// </summary>
        OstSetPassword,

        /// <summary>
        /// List local system users.
        /// </summary>
        OstListUser,

        /// <summary>
        /// Get current server status
        /// </summary>
        OstGetR3ServerStatus = 59,

        /// <summary>
        /// Total number of opcodes
        /// </summary>
        OstOpMax
    }
    #endregion
}
