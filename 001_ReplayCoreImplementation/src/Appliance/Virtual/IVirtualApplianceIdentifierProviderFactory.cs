/*
 * Returns an IVirtualApplianceIdentifierProvider; callers obtain it here, then call
 * GetVirtualApplianceId on it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public interface IVirtualApplianceIdentifierProviderFactory
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
        IVirtualApplianceIdentifierProvider GetProvider();
    }
}
