/*
 * Declares a repository optimization manager. Initialize receives the repository, and callers can
 * query whether a plan exists and the current state, then build or delete a plan or emit an
 * optimizer.
 */
#region Namespaces

using Replay.Core.Contracts.Repositories;

#endregion

namespace Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization
{
    public interface IRepositoryOptimizationManager
    {
        bool HasOptimizationPlan { get; }
        RepositoryOptimizationState CurrentState { get; }

        void DeleteExistingOptimizationPlan();
        void BuildOptimizationPlan();
        IRepositoryOptimizer EmitOptimizer();
        void Initialize(IDvmRepository dvmRepository);
    }
}
