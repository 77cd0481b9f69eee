using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// A connection to the data service of a protected machine that reads the blocks of one volume.
    /// </summary>
    public interface IVolumeTransferDataConnection : IDisposable
    {
        void Initialize();

        void SendRequest(TransferDataIORequest ioRequest);

        void ReadResponsePreamble(out bool successFlag, out uint length);

        int ReadData(byte[] buffer, int offsetIntoBuffer, int maxBytesToRead);

        void ReadDataExactly(byte[] buffer, int offsetIntoBuffer, int totalBytesToRead);

        T ReadResponseObject<T>(int length);
    }
}
