namespace Replay.Core.Implementation.BackgroundJobs
{
	public class JobsCompatibilityInfo
	{
		public string CompatibilityErrorLocalizedMessage { get; set; }

		public JobIncompatibleRule JobIncompatibleRule { get; set; }

		/// <summary>
		/// Returns the message as is, even when it is null.
		/// </summary>
		public override string ToString()
		{
			return CompatibilityErrorLocalizedMessage;
		}
	}
}
