/*
 * Returns the region lists for Rackspace and Azure as typed collections; both stay methods, with
 * the analyzer's property advice suppressed.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Cloud.Rackspace;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Core.Implementation.Cloud
{
	public interface ICloudRegionsProvider
	{
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification="Needs to be a method.")]
		RackspaceRegionsCollection GetRackspaceRegions();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification="Needs to be a method.")]
		AzureRegionsCollection GetAzureRegions();
	}
}
