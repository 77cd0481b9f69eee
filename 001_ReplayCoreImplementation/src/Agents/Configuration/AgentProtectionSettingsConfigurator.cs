/*
 * Validates and saves an agent's protection settings under a configuration name equal to the
 * owning agent's id. Validate only checks metadata credentials when the owner is an
 * IProtectedAgent. It first reads any stored settings, then asks the validation helper to check
 * the credentials if nothing is stored yet or the credentials differ. On a first save, argument
 * errors, invalid credentials and an offline agent are only logged, so Validate returns normally.
 * When settings already exist, any exception from the helper propagates. Write clears the owner's
 * cached agent info and then calls the base write.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentProtectionSettingsConfigurator : AgentConfigurator<AgentProtectionSettings>
    {
        /// <summary>
        /// Public so other code can use the same label; it is what LoggedConfigurationName returns.
        /// </summary>
        public const string LoggedName = "protection settings";

        private readonly IAgentsValidationHelper _agentsValidationHelper;
        private readonly string _configurationName;

        public AgentProtectionSettingsConfigurator(IAgent owner, IAgentsValidationHelper agentsValidationHelper, IConfigurationService agentsConfigurationService)
            : base(owner, agentsConfigurationService)
        {
            _agentsValidationHelper = agentsValidationHelper;
            // The name is taken from the agent id once, at construction, so each agent keeps its
            // own protection settings entry. The other configurators here use a fixed name
            // instead.
            _configurationName = Owner.Id.ToString();
        }

        protected override string ConfigurationName
        {
            get { return _configurationName; }
        }

        protected override string LoggedConfigurationName
        {
            get { return LoggedName; }
        }

        protected override void Validate(AgentProtectionSettings config)
        {
            var protectedAgent = Owner as IProtectedAgent;
            // Agents that are not protected agents skip all credential checks, and any config
            // passes.
            if (protectedAgent == null)
            {
                return;
            }

            // Check credentials if settings hasn't been created yet or new metadata credentials differ
            bool existing;
            AgentProtectionSettings existingProtectionSettings;
            // The reader is disposed as soon as the single lookup finishes.
            using (var reader = ConfigurationService.GetReader())
            {
                existing = reader.TryReadSetting(ConfigurationName, out existingProtectionSettings);
            }

            if (existing)
            {
                // When the credentials are unchanged, no check is made, which avoids contacting
                // the agent. When they changed, the stored credentials go to the helper along with
                // the new ones.
                if (existingProtectionSettings.MetadataCredentials != config.MetadataCredentials)
                {
                    _agentsValidationHelper.CheckAgentMetadataCredentials(protectedAgent, config.MetadataCredentials, existingProtectionSettings.MetadataCredentials);
                }
            }
            else
            {
                try
                {
                    // Nothing is stored yet, so null is passed as the previous credentials.
                    _agentsValidationHelper.CheckAgentMetadataCredentials(protectedAgent, config.MetadataCredentials, null);
                }
                catch (ArgumentException ex)
                {
                    LogValidationException(ex);
                }
                catch (InvalidCredentialsException ex)
                {
                    LogValidationException(ex);
                }
                catch (AgentIsOfflineException)
                {
                    Logger.Warn("Cannot validate metadata credentials for agent '{0}' ('{1}') because it is offline", Owner.DisplayName, Owner.Id);
                }
            }
        }

        protected override void Write(AgentProtectionSettings config)
        {
            // The cache is cleared before the base write, not after it.
            Owner.RemoveAgentInfoCache();
            base.Write(config);
        }

        private void LogValidationException(Exception exception)
        {
            Logger.ErrorException(exception,  "Agent '{0}' ('{1}') has invalid metadata credentials", Owner.DisplayName, Owner.Id);
        }
    }
}
