using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Cloud.DRaaS.Common.Contracts.Nas
{
    /// <summary>
    /// The dedupe key of a record in the cloud storage: the MD5 and the SHA-256 of its data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Wire structure")]
    public unsafe struct NasDedupeKey
    {
        public fixed byte MD5Key[16];

        public fixed byte SHA256Key[32];
    }
}
