namespace Replay.Core.Implementation.Licensing
{
    using System;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Licensing;

    /// <summary>
    /// What a licence check of one agent found: its licence states, the period left of its
    /// licence type (none when unknown) and that type's display name.
    /// </summary>
    public class AgentLicenseCheckRequest
    {
        public IAgent Agent { get; set; }

        public AgentLicenseStates AgentLicenseStates { get; set; }

        public TimeSpan? ExpirationPeriod { get; set; }

        public string AgentLicenseTypeLocalized { get; set; }
    }
}
