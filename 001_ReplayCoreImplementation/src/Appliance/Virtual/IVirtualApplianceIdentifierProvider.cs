/*
 * Supplies the virtual appliance's identifier as a string through a single method call.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public interface IVirtualApplianceIdentifierProvider
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
        string GetVirtualApplianceId();
    }
}
