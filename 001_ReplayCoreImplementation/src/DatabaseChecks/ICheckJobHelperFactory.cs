/*
 * Builds check job helpers either from a job id or from a function that gives each volume image
 * its mount subfolder name.
 */
using Replay.Core.Contracts.RecoveryPoints;
using System;

namespace Replay.Core.Implementation.DatabaseChecks
{
	public interface ICheckJobHelperFactory
	{
		ICheckJobHelper Create(Guid jobId);

		ICheckJobHelper Create(Func<IVolumeImage, string> mountSubfolderFunc);
	}
}
