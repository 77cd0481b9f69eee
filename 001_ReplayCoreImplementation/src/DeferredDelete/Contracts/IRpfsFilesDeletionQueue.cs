/*
 * Adds two setters, one for the processing state and one for an extra ulong value, to a disposable
 * persistent queue of DeleteQueueEntryV2 entries.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Events.Configuration;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
	[SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "This is a queue")]
	public interface IRpfsFilesDeletionQueue : IPersistentQueue<DeleteQueueEntryV2>, IDisposable
	{
		void SetProcessingState(DeleteQueueProcessingState newState);

		void SetAdditionalData(ulong additionalData);
	}
}
