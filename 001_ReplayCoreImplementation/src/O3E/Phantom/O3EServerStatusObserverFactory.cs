/*
 * Builds one status observer per O3E server, injecting the shared job service, event generator and
 * repositories provider. The observer is returned as IDisposable; disposing it stops the
 * observer's polling timer.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public class O3EServerStatusObserverFactory : IO3EServerStatusObserverFactory
    {
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IEventGenerator _eventGenerator;
        private readonly IRepositoriesProvider _repositoriesProvider;

        public O3EServerStatusObserverFactory(IBackgroundJobService backgroundJobService, IEventGenerator eventGenerator, IRepositoriesProvider repositoriesProvider)
        {
            _backgroundJobService = backgroundJobService;
            _eventGenerator = eventGenerator;
            _repositoriesProvider = repositoriesProvider;
        }

        public IDisposable Create(IO3EServer server)
        {
            // Every observer starts polling at 45 seconds, which is also the unit that the Error
            // back-off multiplies.
            return new O3EServerStatusObserver(server, _backgroundJobService, _eventGenerator, _repositoriesProvider, TimeSpan.FromSeconds(45));
        }
    }
}
