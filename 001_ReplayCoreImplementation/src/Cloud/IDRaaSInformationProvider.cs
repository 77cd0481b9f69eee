/*
 * Returns the DRaaS address as a string through a method, not a property.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Cloud
{
	public interface IDRaaSInformationProvider
	{
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I want this to be method")]
		string GetDRaaSAddress();
	}
}
