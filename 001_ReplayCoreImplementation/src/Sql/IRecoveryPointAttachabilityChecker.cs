using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Core.Implementation.Events;

namespace Replay.Core.Implementation.Sql
{
    /// <summary>
    /// Checks that the SQL Server databases of one recovery point attach.
    /// </summary>
    public interface IRecoveryPointAttachabilityChecker : IDisposable
    {
        event EventHandler PhaseChanged;

        event EventHandler<AttachabilityCheckEventArgs> InstanceCheckFailed;

        event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckStarted;

        event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckSucceeded;

        event EventHandler<AttachabilityCheckEventArgs> DatabaseCheckFailed;

        event EventHandler<AttachabilityCheckEventArgs> DatabaseFileIsMissed;

        string Phase { get; }

        /// <summary>
        /// Locks the volume images of the recovery point; the check needs them locked.
        /// </summary>
        void LockImages();

        void UnlockImages();

        void DoRecoveryPointAttachabilityCheck(CancellationToken cancellationToken);

        /// <summary>
        /// The databases to check, by instance name.
        /// </summary>
        IDictionary<string, IEnumerable<string>> GetDatabasesForAttachability();

        IEnumerable<Exception> GetErrors();
    }
}
