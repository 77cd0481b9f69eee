/*
 * Child job that restarts the services of one O3E server. It closes the server's session, restarts
 * the services, waits until the service answers again and then opens a new session. The server
 * handle comes from the server provider, keyed by the request's ServerId.
 */
using System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    [BackgroundJobStaticInfo(BackgroundJobType.O3EServerRestartAction, IsCancelable = false, JobKind = BackgroundJobKind.Work, JobProgressUnitName = "percent")]
    public class O3EServerRestartActionJob : ChildBackgroundJob
    {
        public O3EServerRestartActionJob(O3EServerRestartActionJobRequest request) : base(request)
        { }

        public O3EServerRestartActionJobRequest Request => (O3EServerRestartActionJobRequest) base.Request;

        [ExternalDependency]
        public IO3EServerProvider O3EServers { get; set; }

        [ExternalDependency]
        public IO3ERepositoryService RepositoryService { get; set; }

        protected override Action JobActionInternal => DoJob;

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.RestartO3EServer, Request.ServerConfiguration.HostName);
        }

        private void DoJob()
        {
            Phase = SafeFormatter.Format(O3ELocalization.Culture,
                O3ELocalization.RestartO3EServer, Request.ServerConfiguration.HostName);

            // The session is closed before the restart and reopened only at the end, after the
            // service can be reached again.
            var serverMgmt = O3EServers[Request.ServerConfiguration.ServerId];
            try
            {
                serverMgmt.CloseSession();
                serverMgmt.RestartServices();
            }
            catch (WmiException wmiException)
            {
                string errorMessage = SafeFormatter.Format(O3ELocalization.Culture,
                    O3ELocalization.O3EServicRestartFailsWithWmiException);
                Logger.ErrorException(wmiException, errorMessage);
                // A WMI failure is logged with its exception and turned into an
                // InvalidOperationException with the localized text; the job then stops before
                // waiting or reopening the session.
                throw new InvalidOperationException(errorMessage);
            }            
            
            // Blocks until the server's service can be reached with the configured O3E
            // credentials; the two error codes are handed to the wait for its no-service and
            // timeout cases.
            RepositoryService.WaitUntilServiceAvailable(serverMgmt.Configuration.O3ECredentials, ErrorCode.ErrorServerNoService, ErrorCode.ErrorServerTimeout);
            O3EServers[Request.ServerConfiguration.ServerId].InitializeSession();
        }
    }
}
