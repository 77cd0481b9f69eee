/*
 * Adds a limit on the number of agents that may export at once to the normal write of an agent's
 * export settings. Before the base class stores a configuration that is allowed and not
 * permanently paused, Write gathers every agent's export settings that are also allowed and not
 * permanently paused. It orders them by creation date and works out the slot this agent would
 * hold. The limitation checker judges that slot, and a refused slot is logged and rethrown so
 * nothing is written. The check runs only while the product's virtual standby limitations report
 * themselves enabled.
 */
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.Export;
using Replay.Core.Implementation.Export.Validation;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Limitation;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.Common.WhiteLabeling.Contracts;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentExportLimitedConfigurator : AgentExportConfigurator
    {
        /// <summary>
        /// Gives the product's current limitation set, used both to decide whether the check
        /// applies and for the product alias in the warning.
        /// </summary>
        private readonly IVersionLimitationManager _versionLimitationManager;
        private readonly IExportSchedulerService _exportSchedulerService;
        private readonly IExportLimitationChecker _exportLimitationChecker;


        public AgentExportLimitedConfigurator(IAgent owner, IEventGenerator eventGenerator,
            IExportQueueService exportQueueService, IEncryptionKeyService encryptionKeyService,
            IWhiteLabelingService whiteLabelingService, IConfigurationService agentConfigurationService, IAgentExportConfiguratorValidationHelper validationHelper, 
            IExportSchedulerService exportSchedulerService, IVersionLimitationManager versionLimitationManager,
            IExportLimitationChecker exportLimitationChecker
            )
            : base(owner, eventGenerator, exportQueueService, encryptionKeyService, whiteLabelingService, agentConfigurationService, validationHelper)
        {
            _versionLimitationManager = versionLimitationManager;
            _exportSchedulerService = exportSchedulerService;
            _exportLimitationChecker = exportLimitationChecker;
        }

        /// <summary>
        /// All three conditions must hold for the count check to run; a disallowed or permanently
        /// paused configuration does not use a slot, so it is written without one.
        /// </summary>
        protected override void Write(AgentExportConfiguration config)
        {
            if (config.IsAllowed && !config.IsPausedPermanently() && _versionLimitationManager.VersionLimitation.VirtualStandbyLimitations.IsEnabled())
            {
                // Passing null asks the scheduler for the export settings of all agents; only
                // those using an export slot are kept, oldest first, so the slot order follows
                // creation order.
                var allExportingProtectedAgentsConfigurations = _exportSchedulerService.GetAllAgentsExportConfiguration(null).Where(ac => ac.IsAllowed && !ac.IsPausedPermanently())
                    .OrderBy(c => c.CreatedDate()).ToList();

                try
                {
                    // An agent already exporting keeps its creation-order position, counted from
                    // 1: if its configuration is third oldest, the checker is asked about export
                    // number 3.
                    if (allExportingProtectedAgentsConfigurations.Any(e => e.AgentId == Owner.Id))
                    {
                        _exportLimitationChecker.ThrowIfNumberOfExportsNotAllowed(allExportingProtectedAgentsConfigurations.IndexOf(config) + 1);
                    }
                    else
                    {
                        // A new exporter is placed after all current ones: with 4 active exporters
                        // it asks about export number 5.
                        _exportLimitationChecker.ThrowIfNumberOfExportsNotAllowed(allExportingProtectedAgentsConfigurations.Count + 1);
                    }
                }
                catch (ApplianceRestrictionException ex)
                {
                    _logger.WarnException(ex, "Identified an attempt to set Virtual standby configuration that is not allowed for this {0}.", _versionLimitationManager.VersionLimitation.ProductAlias);
                    // Rethrowing keeps the original stack and stops base.Write below from running,
                    // so a refused configuration is never stored.
                    throw;
                }
            }
            
            base.Write(config);
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
