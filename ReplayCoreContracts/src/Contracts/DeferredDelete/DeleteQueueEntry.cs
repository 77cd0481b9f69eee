/*
 * Defines one packed delete-queue entry whose bytes follow the field declaration order without
 * padding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// An entry of the first version of the persistent delete queue.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DeleteQueueEntry
    {
        public DeleteQueueEntry(ulong rpfsFileId, RpfsFileType fileType, DeleteQueueProcessingState state)
        {
            RpfsFileId = rpfsFileId;
            FileType = fileType;
            State = state;
        }

        /// <summary>
        /// With Pack = 1 the entry is 16 bytes (8 for this id, 4 for each int-based enum), so
        /// reordering fields changes its byte layout.
        /// </summary>
        public ulong RpfsFileId;

        public RpfsFileType FileType;

        public DeleteQueueProcessingState State;
    }
}
