/*
 * Runs a rollup for one agent as a background job and reports it through a shared
 * BackgroundJobInfo. StartRemoteRollup builds an AgentRollupPlan on the caller's thread and sets
 * the total work, then starts a task that executes the cell plans in order. Each cell goes to the
 * cell executor with the shared cancellation token and a progress callback, which adds the current
 * cell's progress to the work finished by earlier cells. The task records Completed, Cancelled or
 * Failed in the status and does not let exceptions escape. Cancel signals the one token that every
 * start of this instance uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Reporting.Contracts;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Rollup
{
  using GranularityCell = Replay.Core.Contracts.Rollup.GranularityCell;

  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not worried about CancellationTokenSource leaking")]
  public class RemoteRollupExecutor : IRemoteRollupExecutor
  {
    readonly IAgentsProvider _agentsProvider;
    readonly ICellRollupExecutor _cellRollupExecutor;
    readonly ICellRollupPlanner _planner;
    readonly IRollupCellCalculator _calculator;
    readonly BackgroundJobInfo _status;
    readonly CancellationTokenSource _cancellationTokenSource;
    
    /// <summary>
    /// Written by GetPlan before the task is started and read only by that task.
    /// </summary>
    AgentRollupPlan _agentPlan;

    /// <summary>
    /// Progress reached when the previous cell finished, used as the base for ReportProgress.
    /// </summary>
    ulong _totalWorkDone;
    
    static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

    public RemoteRollupExecutor(IAgentsProvider agentsProvider, IRollupFactory rollupFactory)
    {
      _agentsProvider = agentsProvider;
      _cellRollupExecutor = rollupFactory.CreateExecutor();
      _planner = rollupFactory.CreatePlanner();
      _calculator = rollupFactory.CreateCalculator();
      _status = new BackgroundJobInfo();
      _cancellationTokenSource = new CancellationTokenSource();
    }

    public BackgroundJobInfo Status => _status;

    /// <summary>
    /// Apply rollup against agent identified by <paramref name="agentId"/>
    /// </summary>
    public Task StartRemoteRollup(Guid agentId, IEnumerable<RollupGranularityCell> granularityCells)
    {
      _logger.Debug("Starting remote rollup on agent with id '{0}'", agentId);

      // Planning runs before the task exists, so an exception here reaches the caller and the
      // status is left unchanged.
      GetPlan(agentId, granularityCells);

      _status.Status = JobStatus.ToDo;
      return Task.Factory.StartNew(DoRemoteRollupInternal, _cancellationTokenSource.Token);
    }

    public void Cancel()
    {
      _cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Creates plan for remote rollup
    /// </summary>
    void GetPlan(Guid agentActicityId, IEnumerable<RollupGranularityCell> granularityCells)
    {
      // If two input cells convert to keys that compare equal, ToDictionary throws.
      AgentInfoSummary agentInfoSummary = _agentsProvider.AllKnownAgents[agentActicityId].GetInfoSummary();

      // prepare rollup plan for agent
      var rollupOperationByCell = granularityCells.ToDictionary(
        ToGranularityCell,
        c => c.IsAdHoc ? RollupOperation.AdHoc : RollupOperation.Full);

      var cells = rollupOperationByCell.Keys;
      
      // The plan gets each cell's plan and byte total through these delegates, and each cell keeps
      // the AdHoc or Full operation taken from its IsAdHoc flag.
      Func<GranularityCell, CellRollupPlan> planProvider =
        (cell) => _planner.CreatePlan(agentInfoSummary, cell, rollupOperationByCell[cell]);
      Func<GranularityCell, AgentInfoSummary, ulong> bytesToShowProvider =
        (cell, summary) => _calculator.GetTotalBytesToShow(cell, summary.Id);
      
      _agentPlan = new AgentRollupPlan(cells, agentInfoSummary, planProvider, bytesToShowProvider);
      _status.TotalWork = _agentPlan.TotalBytesToShow;
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch Exception here")]
    void DoRemoteRollupInternal()
    {
      try
      {
        foreach (var cellPlan in _agentPlan.CellPlans)
        {
          // Checked between cells, so a cancel during a cell takes effect at the latest before the
          // next one starts.
          _cancellationTokenSource.Token.ThrowIfCancellationRequested();
          _cellRollupExecutor.DoCellRollup(cellPlan, _cancellationTokenSource.Token, ReportProgress);
          // Example: the first cell ends at 400, so the base becomes 400, and a report of 150 from
          // the second cell gives progress 550.
          _totalWorkDone = _status.Progress;
        }
        
        _status.Status = JobStatus.Completed;
        _logger.Debug("Remote rollup for agent with id '{0}': remote rollup finished successfully", _agentPlan.AgentInfoSummary.Id);
      }
      catch (OperationCanceledException ex)
      {
        SetCancelledStatus(ex, _agentPlan.AgentInfoSummary.Id);
      }
      catch (Exception ex)
      {
        // A cancellation raised inside nested tasks can come wrapped, possibly several levels
        // deep. Flattening lets it still count as Cancelled rather than Failed.
        if (ex is AggregateException && ((AggregateException)ex).Flatten().InnerExceptions.Any(x => x is OperationCanceledException))
        {
          SetCancelledStatus(ex, _agentPlan.AgentInfoSummary.Id);
        }
        else
        {
          _logger.ErrorException(ex, "Failed to perform remote rollup on agent with id {0}"
            , _agentPlan.AgentInfoSummary.Id);

          _status.Status = JobStatus.Failed;
          _status.FailureReason = new WCFClientBase.ServerError(ex);
        }
      }
    }

    /// <summary>
    /// Only the bounds are copied. The ad hoc flag is carried as the dictionary value instead.
    /// </summary>
    static GranularityCell ToGranularityCell(RollupGranularityCell rollupCell)
    {
      return new GranularityCell
      {
        LowerBound = rollupCell.LowerBound,
        UpperBound = rollupCell.UpperBound
      };
    }

    void SetCancelledStatus(Exception ex, Guid agentId)
    {
      _status.Status = JobStatus.Cancelled;
      _status.FailureReason = new WCFClientBase.ServerError(ex);
      _logger.Debug("Remote rollup for agent with id '{0}': remote rollup was cancelled by user", agentId);
    }

    /// <summary>
    /// workDone counts only the current cell's work.
    /// </summary>
    void ReportProgress(ulong workDone, string phase)
    {
      _status.Progress = _totalWorkDone + workDone;
      _status.Phase = phase;
    }
  }
}
