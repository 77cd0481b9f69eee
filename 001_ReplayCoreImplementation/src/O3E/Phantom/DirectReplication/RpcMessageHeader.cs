using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// The fixed header that starts every O3E RPC message on the wire, byte for byte (Pack = 1,
    /// 32 bytes). A hash of <see cref="RpcHashValue"/> follows it when
    /// <see cref="HeaderLength"/> counts one, and then <see cref="PayloadLength"/> bytes of payload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Wire structure")]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
    public struct RpcMessageHeader
    {
        /// <summary>The ASCII of <see cref="Magic"/>'s strings, read as a little-endian ulong ("OCARPCRQ" for requests, "OCARPCRS" for responses).</summary>
        public ulong Magic;

        /// <summary>Bytes of the header including the hash that follows it, if any.</summary>
        public ushort HeaderLength;

        /// <summary>Bit 0: request; bit 1: response; bit 2: one-way message; the rest is reserved.</summary>
        public ushort IsReqIsResIsMsgReserved;

        /// <summary>The operation, in the op-code set of the server type the connection talks to.</summary>
        public byte OpCode;

        /// <summary>One of <see cref="RpcHashType"/>'s kinds.</summary>
        public byte HashType;

        public ushort Reserved;

        public uint PayloadLength;

        /// <summary>Pairs a response with its request.</summary>
        public ulong RequestId;

        /// <summary>0 on success, else an O3E error code.</summary>
        public int Status;
    }
}
