namespace Replay.Core.Implementation.BackgroundJobs
{
	public class JobsCompatibilityInfo
	{
		public JobsCompatibilityInfo()
		{
		}

		/// <summary>
		/// A rule that finds two jobs incompatible returns an info with the reason (its callers pass false).
		/// </summary>
		public JobsCompatibilityInfo(bool areCompatible, string compatibilityErrorLocalizedMessage)
		{
			CompatibilityErrorLocalizedMessage = compatibilityErrorLocalizedMessage;
		}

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
