using System;
using System.IO;

namespace Replay.Core.Contracts.O3E.ServerManagement
{
    /// <summary>
    /// A service whose initialization runs after the Core has started; it reports the outcome through
    /// its events instead of throwing to the caller.
    /// </summary>
    public interface IDeferredInitializationService
    {
        event EventHandler ServiceInitializationSucceeded;

        event ErrorEventHandler ServiceInitializationFailed;

        void Initialize();
    }
}
