/*
 * Wraps an ephemeral account for one agent and exposes its user name, password and domain. On
 * disposal, it notifies the replay engine service before disposing the account.
 */
namespace Replay.Core.Implementation.ReplayEngine
{
    using System;
    using Replay.Core.Contracts.EphemeralAccounts;
    using Replay.Core.Contracts.ReplayEngine;

    public sealed class ReplayEngineEphemeralAccount : IReplayEngineEphemeralAccount
    {
        private readonly IReplayEngineServiceInternal _replayEngineService;
        private readonly Guid _agentId;
        private IEphemeralAccount _ephemeralAccount;

        public ReplayEngineEphemeralAccount(IReplayEngineServiceInternal replayEngineService, IEphemeralAccount ephemeralAccount, Guid agentId)
        {
            _replayEngineService = replayEngineService;
            this._ephemeralAccount = ephemeralAccount;
            this._agentId = agentId;
        }

        public string UserName => _ephemeralAccount.UserName;
        
        public string Password => _ephemeralAccount.Password;

        public string Domain => _ephemeralAccount.Domain;

        public Guid AssociatedAgentId => this._agentId;

        public void Dispose()
        {
            // Clearing the field below makes later Dispose calls do nothing. Reading the
            // credential properties after disposal throws.
            if (_ephemeralAccount != null)
            {
                // The service is told before the account is disposed.
                _replayEngineService.EphemeralAccountDisposed(this);
                ((IDisposable) _ephemeralAccount).Dispose();
                _ephemeralAccount = null;
            }
        }
    }
}
