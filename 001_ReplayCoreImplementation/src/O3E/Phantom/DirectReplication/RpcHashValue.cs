using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// The hash that may follow an RPC message header: room for the longest kind
    /// (<see cref="RpcHashType.RpcHashMaxLength"/> bytes); shorter kinds fill the start.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Wire structure")]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "C style")]
    public unsafe struct RpcHashValue
    {
        public fixed byte Value[RpcHashType.RpcHashMaxLength];
    }
}
