/*
 * Stores one agent's virtual standby settings under "VirtualStandby" and changes AgentConfigurator
 * in three places. The default is filled from the owner. Validation defers to the export
 * validation helper, but only when exports are allowed. A write first drops the agent's cached
 * info, then lets the base store the value, log it and raise Changed.
 */
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Export.Validation;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    /// <summary>
    /// The virtual standby (continuous export) settings of one agent. A setting that allows
    /// exports is checked before it is written: the virtual machine must get enough memory and its
    /// location must be valid for the agent.
    /// </summary>
    public class AgentExportConfigurator : AgentConfigurator<AgentExportConfiguration>
    {
        public const string ConfigName = "VirtualStandby";
        public const string LoggedName = "virtual standby settings";

        private readonly IEventGenerator _eventGenerator;
        private readonly IExportQueueService _exportQueueService;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IAgentExportConfiguratorValidationHelper _validationHelper;

        public AgentExportConfigurator(IAgent owner, IEventGenerator eventGenerator, IExportQueueService exportQueueService,
            IEncryptionKeyService encryptionKeyService, IWhiteLabelingService whiteLabelingService,
            IConfigurationService agentConfigurationService, IAgentExportConfiguratorValidationHelper validationHelper)
            : base(owner, agentConfigurationService)
        {
            _eventGenerator = eventGenerator;
            _exportQueueService = exportQueueService;
            _encryptionKeyService = encryptionKeyService;
            _whiteLabelingService = whiteLabelingService;
            _validationHelper = validationHelper;
        }

        protected IEventGenerator EventGenerator
        {
            get { return _eventGenerator; }
        }

        protected IExportQueueService ExportQueueService
        {
            get { return _exportQueueService; }
        }

        protected IEncryptionKeyService EncryptionKeyService
        {
            get { return _encryptionKeyService; }
        }

        protected IWhiteLabelingService WhiteLabelingService
        {
            get { return _whiteLabelingService; }
        }

        protected override string ConfigurationName
        {
            get { return ConfigName; }
        }

        protected override string LoggedConfigurationName
        {
            get { return LoggedName; }
        }

        /// <summary>
        /// Unlike the base default of an empty object, this one already carries the owner's Id and
        /// DisplayName.
        /// </summary>
        protected override AgentExportConfiguration CreateDefault()
        {
            return new AgentExportConfiguration { AgentId = Owner.Id, AgentDisplayName = Owner.DisplayName };
        }

        protected override void Validate(AgentExportConfiguration config)
        {
            // The base checks run first and apply to every setting, whether or not exports are
            // allowed.
            base.Validate(config);

            // When IsAllowed is false, the memory and location checks are skipped. Turning exports
            // off is therefore accepted even if the stored location or memory would no longer
            // pass.
            if (!config.IsAllowed)
            {
                return;
            }

            // Memory is checked before location; if ValidateAgentRam throws, the location is never
            // checked.
            _validationHelper.ValidateAgentRam(config);
            _validationHelper.ValidateVirtualMachineLocation(config.Location, Owner.Id);
        }

        protected override void Write(AgentExportConfiguration config)
        {
            // The agent info shows the export state, so it is read again after a change.
            Owner.RemoveAgentInfoCache();
            // The cache is cleared before base.Write raises Changed, so a Changed handler that
            // reads the agent info gets a fresh read rather than the cached one.
            base.Write(config);
        }
    }
}
