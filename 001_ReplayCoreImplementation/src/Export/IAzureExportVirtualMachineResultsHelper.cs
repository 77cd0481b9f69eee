/*
 * Declares a boolean existence check and a clearing operation for Azure export files, both keyed
 * on one AgentExportConfiguration.
 */
using Replay.Core.Contracts.Export;

namespace Replay.Core.Implementation.Export
{
    public interface IAzureExportVirtualMachineResultsHelper
    {
        bool CheckAzureExportFilesExist(AgentExportConfiguration agentExportConfiguration);
        void ClearAzureExportFiles(AgentExportConfiguration agentExportConfiguration);
    }
}
