/*
 * Makes the Exchange agent's automatic mountability check setting obey the appliance's version
 * limitations. Reading validates the stored settings. If a restriction is violated, Read turns the
 * check off, saves the corrected settings, raises a limited-configuration event and logs a
 * warning. Writing turns the check off for VSS agents when forced mountability is not permitted.
 * The constructor re-reads the settings whenever limitations change and mountability limits are
 * enabled.
 */
using System.Globalization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events.EventDefinitions.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Implementation.Exchange;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentExchangeLimitedConfigurator : AgentExchangeConfigurator
    {
        private readonly IVersionLimitationManager _versionLimitationManager;

        public AgentExchangeLimitedConfigurator(IAgent owner, IConfigurationService agentConfigurationService,
            IVersionLimitationManager versionLimitationManager)
            : base(owner, agentConfigurationService)
        {
            _versionLimitationManager = versionLimitationManager;
            // Read is called here only for its side effect of correcting the stored settings; the
            // returned value is discarded.
            versionLimitationManager.VersionLimitationsChanged += (sender, limitations) =>
            {
                if (limitations.MountabilityLimitations.IsEnabled())
                {
                    Read();
                }
            };
        }

        protected override AgentExchangeServerSettings Read()
        {
            AgentExchangeServerSettings result = base.Read();

            try
            {
                // Only ApplianceRestrictionException is caught; any other exception from Validate
                // propagates out of Read.
                Validate(result);
            }
            catch (ApplianceRestrictionException exc)
            {
                result.EnableAutomaticMountabilityCheck = false;
                // Saving the corrected value means the next Read passes validation and does not
                // raise the event again.
                ConfigurationService.WriteSingleSetting(ConfigName, result);
                _versionLimitationManager.EventGenerator.GenerateEvent<NightlyMountabilityConfigurationLimitedEvent,
                    ExchangeEventDetailsInfo>(new ExchangeEventDetailsInfo(Owner.Id));
                Logger.WarnException(exc,
                    string.Format(CultureInfo.InvariantCulture, "Identified attempt to use configuration that is not allowed for current appliance."));
            }

            return result;
        }

        protected override void Validate(AgentExchangeServerSettings config)
        {
            base.Validate(config);

            var mounthabililtyLimitation = _versionLimitationManager.VersionLimitation.MountabilityLimitations;
            // This rule covers non-VSS agents only, and only when scheduled checks are forbidden;
            // VSS agents are limited in Write instead.
            if (mounthabililtyLimitation.IsEnabled()
                && !mounthabililtyLimitation.IsScheduledMountabilityPermitted
                && Owner.AgentType != AgentType.VSS
                && config.EnableAutomaticMountabilityCheck)
            {
                // When a forced check is still allowed, the message says only manual checks are
                // supported; otherwise it reports a general restriction.
                if (mounthabililtyLimitation.IsForceMountabilityPermitted)
                    throw new ApplianceRestrictionException(SafeFormatter.Format(ExchangeLocalization.Culture,
                        ExchangeLocalization.ApplianceManualMountabilityCheckSupportedOnly, _versionLimitationManager.VersionLimitation.ProductAlias));
                else
                    throw new ApplianceRestrictionException(SafeFormatter.Format(ExchangeLocalization.Culture,
                        ExchangeLocalization.ApplianceMountabilityRestrictionViolation, _versionLimitationManager.VersionLimitation.ProductAlias));
            }
        }

        protected override void Write(AgentExchangeServerSettings config)
        {
            var mounthabililtyLimitation = _versionLimitationManager.VersionLimitation.MountabilityLimitations;
            // For example, a VSS agent with limits enabled, forced checks not permitted and the
            // check on has the flag cleared before base.Write saves it.
            if (mounthabililtyLimitation.IsEnabled()
                && !mounthabililtyLimitation.IsForceMountabilityPermitted
                && Owner.AgentType == AgentType.VSS
                && config.EnableAutomaticMountabilityCheck)
            {
                config.EnableAutomaticMountabilityCheck = false;
                _versionLimitationManager.EventGenerator.GenerateEvent<NightlyMountabilityConfigurationLimitedEvent, ExchangeEventDetailsInfo>(new ExchangeEventDetailsInfo(Owner.Id));
            }

            base.Write(config);
        }
    }
}
