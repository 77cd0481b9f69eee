/*
 * Extends a transfer connection so a caller can read a data hash or skip a given length.
 */
using System;

namespace Replay.Core.Implementation.Transfer
{
    public interface IVolumeTransferDataConnectionWithVerification : IVolumeTransferDataConnection
    {
        byte[] ReadDataHash();
        void Skip(UInt32 length);
    }
}
