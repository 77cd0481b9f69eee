using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Hash
{
    /// <summary>
    /// Computes the hashes by which files and transferred blocks are checked.
    /// </summary>
    public interface IHashCalculator
    {
        /// <summary>
        /// The length of a hash of a buffer, in bytes.
        /// </summary>
        uint HashBufferLength { get; }

        /// <summary>
        /// The hash of a file as a hexadecimal string.
        /// </summary>
        string ComputeHashForFile(string path);

        byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint count);
    }
}
