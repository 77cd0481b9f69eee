/*
 * Creates a disposable observer for an IO3EServer, which the caller disposes.
 */
using System;
using Replay.Core.Contracts.O3E.ServerManagement;

namespace Replay.Core.Implementation.O3E
{
	public interface IO3EServerStatusObserverFactory
	{
		IDisposable Create(IO3EServer server);
	}
}
