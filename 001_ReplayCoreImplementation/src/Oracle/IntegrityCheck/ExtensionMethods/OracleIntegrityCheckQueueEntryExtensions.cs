/*
 * Converts a queue entry into an info snapshot of its ID, last error, status and job ID, returning
 * null for a null entry and Guid.Empty when no job exists yet.
 */
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using System;

namespace Replay.Core.Implementation.Oracle.IntegrityCheck.ExtensionMethods
{
	public static class OracleIntegrityCheckQueueEntryExtensions
	{
		public static OracleIntegrityCheckQueueEntryInfo ToEntryInfo(this IOracleIntegrityCheckQueueEntry entry)
		{
			return entry != null ? new OracleIntegrityCheckQueueEntryInfo
			{
				Id = entry.Id,
				LastError = entry.LastError,
				JobId = entry.OracleIntegrityCheckJob != null ? entry.OracleIntegrityCheckJob.Id : Guid.Empty,
				Status = entry.Status
			} : null;
		}
	}
}
