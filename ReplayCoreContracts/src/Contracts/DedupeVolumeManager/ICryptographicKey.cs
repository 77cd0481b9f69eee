using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// An encryption key loaded into the dedupe engine; records written with it are encrypted.
    /// </summary>
    public interface ICryptographicKey : IDisposable
    {
    }
}
