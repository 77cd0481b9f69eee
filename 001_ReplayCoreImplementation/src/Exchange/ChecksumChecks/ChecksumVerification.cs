using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    [GeneratedCodeAttribute("Manually", "N/A")]
    [StructLayout(LayoutKind.Explicit)]
    public struct ChecksumVerification
    {
        [FieldOffset(0)]
        public ChecksumVerificationResultExchange2003 ChecksumVerificationResultExchange2003;

        [FieldOffset(0)]
        public ChecksumVerificationResultExchange2007 ChecksumVerificationResultExchange2007;

        [FieldOffset(0)]
        public ChecksumVerificationResultExchange2010 ChecksumVerificationResultExchange2010;
    }
}
