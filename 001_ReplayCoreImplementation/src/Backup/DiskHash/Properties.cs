/*
 * Holds chain-length statistics that ChainOperations updates in DEBUG builds.
 */
namespace Replay.Core.Implementation.Backup.DiskHash
{
	public class Properties
	{
		public double AverageListSize { get; set; }
		public int MaxListSize { get; set; }
	}
}
