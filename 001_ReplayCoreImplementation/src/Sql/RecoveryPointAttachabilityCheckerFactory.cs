/*
 * Creates one recovery-point attachability checker per call. Each checker gets the three
 * collaborators supplied at construction, plus the recovery point, settings and job id passed to
 * that call.
 */
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Sql
{

    public class RecoveryPointAttachabilityCheckerFactory : IRecoveryPointAttachabilityCheckerFactory
    {
        private readonly ICheckJobHelperFactory _checkJobHelperFactory;

        private readonly IEventGenerator _eventGenerator;

        private readonly IAttachabilityExecutorFactory _attachabilityExecutorFactory;

        public RecoveryPointAttachabilityCheckerFactory(
            ICheckJobHelperFactory checkJobHelperFactory,
            IEventGenerator eventGenerator,
            IAttachabilityExecutorFactory attachabilityExecutorFactory)
        {
            _checkJobHelperFactory = checkJobHelperFactory;
            _eventGenerator = eventGenerator;
            _attachabilityExecutorFactory = attachabilityExecutorFactory;
        }

        /// <summary>
        /// Every call returns a new checker. The injected factories and event generator are shared
        /// by all checkers, while recoveryPoint, attachabilitySettings and jobId belong only to the
        /// checker built here. None of the arguments is checked for null before being handed on.
        /// </summary>
        public IRecoveryPointAttachabilityChecker Create(IRecoveryPoint recoveryPoint, AttachabilitySettings attachabilitySettings, System.Guid jobId)
        {
            return new RecoveryPointAttachabilityChecker(
                _checkJobHelperFactory,
                _eventGenerator,
                _attachabilityExecutorFactory,
                recoveryPoint,
                attachabilitySettings,
                jobId);
        }
    }
}
