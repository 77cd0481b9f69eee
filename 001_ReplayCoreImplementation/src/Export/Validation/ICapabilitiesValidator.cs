/*
 * Returns the capabilities of an export target. The covariant out T lets, for example, an
 * ICapabilitiesValidator<HyperVCapabilities> be used wherever an
 * ICapabilitiesValidator<TargetCapabilities> is expected.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Core.Implementation.Export.Validation
{
    public interface ICapabilitiesValidator<out T> where T : TargetCapabilities
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is a heavy method.")]
        T GetTargetCapabilities();
    }
}
