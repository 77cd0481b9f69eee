using System;
using Replay.Common.Containers.Contracts.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Containers.Contracts
{
    /// <summary>
    /// Converts the storage of a persistent queue from SourceVersion to the next version of its
    /// layout; the queue finds the converters it needs among the loaded assemblies.
    /// </summary>
    public interface IPersistQueueConverter
    {
        Version SourceVersion { get; }

        void Convert(IPersistentQueueStorage storage);
    }
}
