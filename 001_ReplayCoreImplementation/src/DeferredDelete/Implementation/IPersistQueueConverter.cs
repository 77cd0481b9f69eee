using System.Collections;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DeferredDelete;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    public interface IPersistQueueConverter
    {
        void Convert(IPersistentQueueStorage storage);
    }
}
