using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// An entry of the persistent delete queue: the RPFS file to delete, what it holds, how far its
    /// deletion got and data the deletion keeps between steps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DeleteQueueEntryV2
    {
        public DeleteQueueEntryV2(ulong rpfsFileId, RpfsFileType fileType, DeleteQueueProcessingState state, ulong additionalData)
        {
            RpfsFileId = rpfsFileId;
            FileType = fileType;
            State = state;
            AdditionalData = additionalData;
        }

        public ulong RpfsFileId;

        public RpfsFileType FileType;

        public DeleteQueueProcessingState State;

        public ulong AdditionalData;
    }
}
