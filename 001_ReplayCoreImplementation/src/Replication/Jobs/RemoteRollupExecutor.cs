using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Logging;

using WCFClientBase;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Runs the rollup that a source Core requested for a replicated agent, outside the job queue.
    /// Each start replaces the status and the cancellation source, so Status and Cancel refer to the
    /// latest rollup only.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not worried about CancellationTokenSource leaking")]
    public class RemoteRollupExecutor : IRemoteRollupExecutor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentsProvider _agentsProvider;
        private readonly IRollupFactory _rollupFactory;

        private BackgroundJobInfo _status;
        private CancellationTokenSource _cancellationTokenSource;
        private ulong _totalWorkDone;

        public RemoteRollupExecutor(IAgentsProvider agentsProvider, IRollupFactory rollupFactory)
        {
            _agentsProvider = agentsProvider;
            _rollupFactory = rollupFactory;
        }

        public BackgroundJobInfo Status => _status;

        public Task StartRemoteRollup(Guid agentId, IEnumerable<RollupGranularityCell> granularityCells)
        {
            _logger.Debug("Starting remote rollup on agent with id '{0}'", agentId);

            _cancellationTokenSource = new CancellationTokenSource();
            _totalWorkDone = 0;
            _status = new BackgroundJobInfo
                      {
                          WorkUnit = Reporting.Contracts.JobProgressUnit.Bytes.Name,
                          Status = Reporting.Contracts.JobStatus.Running,
                          Phase = ReplicationLocalization.RollingUpInProgress
                      };

            var cells = granularityCells.ToList();
            return Task.Factory.StartNew(
                () => DoRollupInternal(agentId, cells, _cancellationTokenSource.Token),
                _cancellationTokenSource.Token);
        }

        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch Exception here")]
        private void DoRollupInternal(Guid agentId, IList<RollupGranularityCell> granularityCells, CancellationToken cancellationToken)
        {
            try
            {
                var summary = _agentsProvider.AllKnownAgents[agentId].GetInfoSummary();
                ICellRollupExecutor executor = _rollupFactory.CreateExecutor();
                ICellRollupPlanner planner = _rollupFactory.CreatePlanner();

                // Every plan is built before the first one runs, so the total work is known up front.
                var plans = granularityCells
                    .Select(c => new
                                 {
                                     Cell = new GranularityCell { LowerBound = c.LowerBound, UpperBound = c.UpperBound },
                                     Operation = c.IsAdHoc ? RollupOperation.MaterializeReference : RollupOperation.Merge
                                 })
                    .Select(bundle => planner.CreatePlan(summary, bundle.Cell, bundle.Operation, null))
                    .ToArray();

                ulong totalWork = 0;
                foreach (CellRollupPlan plan in plans)
                {
                    totalWork += plan.TotalBytesToDo;
                }

                _status.TotalWork = totalWork;

                foreach (CellRollupPlan plan in plans)
                {
                    executor.DoCellRollup(plan, cancellationToken, ReportProgress);
                    _totalWorkDone = _status.Progress;
                }

                _status.Status = Reporting.Contracts.JobStatus.Finished;
                _logger.Debug("Remote rollup for agent with id '{0}' successfully finished.", agentId);
            }
            catch (OperationCanceledException ex)
            {
                SetCancelledStatus(ex, agentId);
            }
            catch (Exception ex)
            {
                if (ex.InnerException is OperationCanceledException)
                {
                    SetCancelledStatus(ex, agentId);
                }
                else
                {
                    _logger.ErrorException(ex, "Failed to perform remote rollup on agent with id {0}", agentId);
                    _status.Status = Reporting.Contracts.JobStatus.Failed;
                    _status.FailureReason = new ServerError(ex);
                }
            }
        }

        private void ReportProgress(ulong workDone, string phase)
        {
            // The executor counts within the current plan, so the work of the finished plans is added.
            _status.Progress = _totalWorkDone + workDone;
            _status.Phase = phase;
        }

        private void SetCancelledStatus(Exception ex, Guid agentId)
        {
            _status.Status = Reporting.Contracts.JobStatus.Cancelled;
            _status.FailureReason = new ServerError(ex);
            _logger.Debug("Remote rollup for agent with id '{0}' was cancelled by user", agentId);
        }
    }
}
