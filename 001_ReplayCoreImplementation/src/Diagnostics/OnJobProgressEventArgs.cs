using System;

namespace Replay.Core.Implementation.Diagnostics
{
	/// <summary>
	/// Event arguments for OnJobProgress event.
	/// </summary>
	public class OnJobProgressEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets progress.
		/// </summary>
		public ulong Progress { get; set; }
	}
}
