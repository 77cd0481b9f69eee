/*
 * Declares how a checker is made for one recovery point, given its attachability settings and a
 * job id.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;

namespace Replay.Core.Implementation.Sql
{
    public interface IRecoveryPointAttachabilityCheckerFactory
    {
        IRecoveryPointAttachabilityChecker Create(IRecoveryPoint recoveryPoint, AttachabilitySettings attachabilitySettings, Guid jobId);
    }
}
