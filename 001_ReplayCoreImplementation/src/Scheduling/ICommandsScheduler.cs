/*
 * Runs a command at times drawn from an enumerator and returns a disposable handle.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Scheduling
{
	public interface ICommandsScheduler
	{
		IDisposable ExecuteBySchedule(ICommand command, IEnumerator<DateTime> schedule);
	}
}
