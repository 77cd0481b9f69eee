/*
 * Exposes one query that returns the licensed space not yet used, as an unsigned 64-bit value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance
{
    public interface ILicenseSpaceProvider
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok here!")]
        ulong GetUnusedLicensedSpace();
    }
}
