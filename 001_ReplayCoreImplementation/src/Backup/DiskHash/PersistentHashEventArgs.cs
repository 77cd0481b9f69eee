/*
 * Carries the key of a record removed from a persistent hash, boxed as object.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	public class PersistentHashEventArgs : EventArgs
	{
		public object Key { get; set; }
	}
}
