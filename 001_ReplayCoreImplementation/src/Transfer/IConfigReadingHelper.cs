/*
 * Answers pause questions and selects the protection group, storage and protection configurations
 * for the one transfer request its factory bound it to.
 */
using Replay.Core.Contracts.Agents;


namespace Replay.Core.Implementation.Transfer
{
	public interface IConfigReadingHelper
	{
		bool IsForPaused();

		bool IsForUntilTimePaused();

		AgentProtectionGroupConfiguration SelectProtectionGroupConfig();

		AgentProtectionStorageConfiguration SelectStorageConfiguration();

		AgentProtectionConfiguration SelectProtectionConfiguration();
	}
}
