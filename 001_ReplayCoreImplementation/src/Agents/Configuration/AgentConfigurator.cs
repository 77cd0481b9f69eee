using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Implementation.Configuring;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
    /// <summary>
    /// A configurator of one setting of one agent. The setting is stored in the agent's own
    /// configuration namespace under <see cref="Configurator{TConfig}.ConfigurationName"/>; every
    /// write raises <see cref="Configurator{TConfig}.Changed"/> with the written value, sent by the agent.
    /// </summary>
    public abstract class AgentConfigurator<TConfig> : Configurator<TConfig>
        where TConfig : class, new()
    {
        protected static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        protected AgentConfigurator(IAgent owner, IConfigurationService agentConfigurationService)
            : base(agentConfigurationService)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            Owner = owner;
        }

        protected IAgent Owner { get; private set; }

        /// <summary>
        /// The name of the setting as it appears in the log.
        /// </summary>
        protected abstract string LoggedConfigurationName { get; }

        protected override TConfig CreateDefault()
        {
            return new TConfig();
        }

        protected override void Write(TConfig config)
        {
            base.Write(config);
            Logger.Debug("The {0} of agent '{1}' ({2}) was written", LoggedConfigurationName, Owner.DisplayName, Owner.Id);
            OnChanged(Owner, new ConfigEventArgs<TConfig>(config));
        }

        public override void Delete()
        {
            base.Delete();
            Logger.Debug("The {0} of agent '{1}' ({2}) was deleted", LoggedConfigurationName, Owner.DisplayName, Owner.Id);
        }
    }
}
