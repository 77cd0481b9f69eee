/*
 * Returns an IVirtualAppliance, through which the appliance's disks and storage locations are
 * managed.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    public interface IVirtualApplianceInstanceProvider
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
        IVirtualAppliance GetInstance();
    }
}
