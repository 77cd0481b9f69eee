/*
 * Carries the record index in the data file that a write is about to overwrite.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash
{
	public class DataWriterEventArgs : EventArgs
	{
		public DataWriterEventArgs(int pos)
		{
			DataFilePosition = pos;
		}

		public int DataFilePosition { get; set; }
	}
}
