/*
 * Adds a product range check to the agent retention policy configurator. Validate rejects a custom
 * policy that the range validator refuses, and Read replaces such a stored policy with the default
 * one and logs a warning instead of failing.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Rollup;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
	public class AgentRetentionPolicyLimitedConfigurator : AgentRetentionPolicyConfigurator
	{
		readonly IRetentionPolicyRangeValidator _retentionPolicyRangeValidator;

		public AgentRetentionPolicyLimitedConfigurator(IAgent owner,
		                                               IConfigurationService agentConfigurationService,
		                                               IRetentionPolicyRangeValidator retentionPolicyRangeValidator)
			: base(owner, agentConfigurationService)
		{
			_retentionPolicyRangeValidator = retentionPolicyRangeValidator;
		}

		protected override AgentRetentionPolicy Read()
		{
			AgentRetentionPolicy config = base.Read();
			try
			{
				// Runs the overridden Validate, so a stored custom policy outside the allowed
				// range is caught when it is loaded.
				Validate(config);
			}
			catch (ApplianceRestrictionException notSupportedException)
			{
				// Only the Policy is reset. The configuration is not written back here.
				config.Policy = RetentionPolicyFactory.GetDefaultRetentionPolicy();
				Logger.WarnException(notSupportedException,
				                     "Identified attempt to use configuration that is not allowed for this product. Default configuration will be used");
			}
			return config;
		}

		protected override void Validate(AgentRetentionPolicy config)
		{
			base.Validate(config);
			// When the default policy is used, the range check is skipped.
			if (config.UseDefaultPolicy)
			{
				return;
			}
			_retentionPolicyRangeValidator.ValidateRetentionPolicyRange(config.Policy);
		}
	}
}
