/*
 * Event data that carries the transfer data IO request of a package treated as corrupt.
 */
using System;
using Replay.Agent.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer
{
    public class CorruptTransferPackageEventArgs : EventArgs
    {
        public CorruptTransferPackageEventArgs(TransferDataIORequest request)
        {
            TransferDataIORequest = request;
        }

        public TransferDataIORequest TransferDataIORequest { get; set; }
    }
}
