/*
 * Adds internal-only operations to IO3ERepository: a settable Maintained flag, the underlying
 * IO3ESession, security info updates, deletion with separate content and container switches, and
 * dropping or reinitializing native connections.
 */
using Replay.Common.O3E.Implementation;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.O3E
{
	internal interface IO3ERepositoryInternal : IO3ERepository
	{
		bool Maintained { get; set; } // needs to be internal, because it will have a mutator

		Common.O3E.Contracts.Storage.IO3ESession Session { get; }

		void UpdateCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo);

		void Delete(bool deleteContent, bool deleteContainers);

		void DropAllNativeConnectionsIfAny();

		void ReinitializeAllNativeConnections();
	}
}
