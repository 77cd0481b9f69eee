/*
 * Runs a cancelable background job that makes sure the requested logs folder exists and then asks
 * the appliance logs collector to fill it, passing along the job's cancellation token. The job
 * body is CollectServerLogs, handed out as a delegate through JobActionInternal, while
 * InitializeJobInternal sets a localized summary. A failure to create the folder is only logged,
 * and collection is still attempted. Cancellation passes through unchanged, and any other
 * collector error becomes an OperationFailedException carrying a localized message.
 */
using System;
using System.IO;

using Replay.Common.Contracts;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Win32Api;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Diagnostics
{
    [BackgroundJobStaticInfo(BackgroundJobType.CollectServerLogs, IsCancelable = true, JobProgressUnitName = "none")]
    public class CollectServerLogsJob : BackgroundJob, ICollectServerLogsJob
    {
        /// <summary>
        /// Target folder, read from the request once in the constructor and unchanged for the job's
        /// lifetime.
        /// </summary>
        private readonly string _logsPath;

        public CollectServerLogsJob(CollectServerLogsJobRequest request)
            : base(request, null)
        {
            _logsPath = request.LogsPath;
        }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Component for collecting logs from the host and sending them to a local folder
        /// </summary>
        [ExternalDependency]
        public IApplianceLogsCollector ApplianceLogsCollector { get; set; }

        /// <summary>
        /// Component for Win32 API calls
        /// </summary>
        [ExternalDependency]
        public IWin32 Win32 { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // Each read of this property builds a new reporting component owned by this job
                // instead of returning a cached one.
                return ReportingComponentsFactory.CreateCollectServerLogsJobReportingComponent(this);
            }
        }

        protected override Action JobActionInternal
        {
            get
            {
                return CollectServerLogs;
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(
                DiagnosticsLocalization.Culture,
                DiagnosticsLocalization.CollectingServerLogs);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void CollectServerLogs()
        {
            try
            {
                // Only IOException is caught here, so other exceptions from the directory check or
                // creation still escape the job body.
                if (!Directory.Exists(_logsPath))
                {
                    Logger.Info("Creating empty directory '{0}' for the new server logs", _logsPath);
                    Directory.CreateDirectory(_logsPath);
                }
            }
            catch (IOException ex)
            {
                Logger.WarnException(ex, "Unable to create directory '{0}' for server logs", _logsPath);
            }

            // Runs even when creating the folder failed, so the collector always receives the
            // configured path.
            StartLogCollection();
        }

        private void StartLogCollection()
        {
            try
            {
                ApplianceLogsCollector.CollectApplianceLogs(
                    _logsPath,
                    CancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown as is, so cancellation is not turned into an OperationFailedException
                // by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                // Fills the general failure template with the name of the failed step and the
                // original exception text, and keeps the original exception as the inner
                // exception.
                string message = SafeFormatter.Format(
                    DiagnosticsLocalization.Culture,
                    DiagnosticsLocalization.CollectServerLogsOperationFailedGeneralMessage,
                    DiagnosticsLocalization.StartLogCollectionMessage,
                    ex.Message);
                throw new OperationFailedException(message, ex);
            }
        }
    }
}
