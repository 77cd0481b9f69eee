/*
 * A child background job for one database on one instance, whose started, succeeded and failed
 * states the caller sets.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Sql
{
	public interface IDatabaseAttachabilityJob : IChildBackgroundJob
	{
		string InstanceName { get; }

		string DatabaseName { get; }

		void SetJobSucceeded();

		void SetJobFailed(Exception exception);

		void SetJobStarted();
	}
}
