/*
 * Queues background jobs that gather diagnostic information and collect server logs, and serves
 * the newest zipped server log archive from a folder under the machine-wide application data
 * directory. The log path is computed once in the constructor and shared by the collection request
 * and both read methods. Collection must therefore write its archives there for GetServerLogs and
 * GetServerLogsInfo to find them. Both readers pick the .zip file with the latest creation time
 * and return nothing when the folder or an archive is missing.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Diagnostics
{
    /// <summary>
    /// Diagnostic service
    /// </summary>
    public class CoreDiagnosticsService : ConfigurableService<CoreDiagnosticsServiceConfiguration>, ICoreDiagnosticsService
    {
        /// <summary>
        /// Configuration Service Name
        /// </summary>
        const string ServiceConfigurationName = "CoreDiagnosticsService";

        readonly IBackgroundJobService _backgroundJobService;
        readonly string _serverLogsPath;

        System.Threading.Timer _applianceStatusWatcher;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="backgroundJobService"></param>
        /// <param name="configurationService"></param>
        public CoreDiagnosticsService(IBackgroundJobService backgroundJobService, IConfigurationService configurationService)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _backgroundJobService = backgroundJobService;

            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Fixed subfolder of CommonApplicationData; the same path goes to the collection job
            // and is used by both readers.
            _serverLogsPath = Path.Combine(commonAppData, @"RalriDor\OMSA_logs");
        }

        /// <summary>
        /// Request start background job to gather diagnostic info
        /// </summary>
        /// <returns></returns>
        public IBackgroundJob StartGatheringDiagnosticInfo(CollectDiagnosticInfoJobRequest request)
        {
            // The job is handed back so the caller can follow it; this method does not wait for
            // it.
            var diagnosticJob = _backgroundJobService.PushJobToStart(request);
            return diagnosticJob;
        }

        public void StartCollectServerLogsJob()
        {
            var request = new CollectServerLogsJobRequest { LogsPath = _serverLogsPath };
            // The returned job is dropped, so a caller learns of the result only through
            // GetServerLogsInfo.
            _backgroundJobService.PushJobToStart(request);
        }

        public void GetServerLogs(Stream logStream)
        {
            // With no folder the stream is left untouched and the caller receives zero bytes.
            if (!Directory.Exists(_serverLogsPath))
            {
                return;
            }

            var dirInfo = new DirectoryInfo(_serverLogsPath);
            var zipFiles = dirInfo.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly);
            // Ascending by creation time, then last, gives the newest archive: for archives
            // created at 10:00 and 12:00 the 12:00 one is picked; OrderBy is stable, so among
            // equal times the last one enumerated wins.
            var archiveInfo = zipFiles.OrderBy(zf => zf.CreationTime).LastOrDefault();
            if (archiveInfo == null)
            {
                return;
            }

            using (var archiveStream = File.OpenRead(archiveInfo.FullName))
            {
                // Bytes are written from the stream's current position; the caller keeps ownership
                // of logStream, which is neither rewound nor closed here.
                archiveStream.CopyTo(logStream);
            }
        }

        public ServerLogsInfo GetServerLogsInfo()
        {
            // When no archive exists the info is returned with its fields left at their defaults.
            var info = new ServerLogsInfo();
            if (Directory.Exists(_serverLogsPath))
            {
                var dirInfo = new DirectoryInfo(_serverLogsPath);
                var zippedFiles = dirInfo.EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly);
                var archiveInfo = zippedFiles.OrderBy(fi => fi.CreationTime).LastOrDefault();
                if (archiveInfo != null)
                {
                    info.LogsArchiveFileName = archiveInfo.Name;
                    info.LogsCollectionTimestamp = archiveInfo.CreationTime;
                }
            }

            return info;
        }
        /// <summary>
        /// Frees up unmanaged resources
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, then the timer is released and cleared so a second Dispose
            // skips it.
            base.Dispose(disposing);

            if (disposing)
            {
                if (_applianceStatusWatcher != null)
                {
                    _applianceStatusWatcher.Dispose();
                    _applianceStatusWatcher = null;
                }
            }
        }

        /// <summary>
        /// On runtime configuration was changed by user
        /// </summary>
        /// <param name="oldConfiguration">Instance representing old configuration</param>
        /// <param name="newConfiguration">Instance representing new configuration</param>
        protected override void ApplyConfiguration(CoreDiagnosticsServiceConfiguration oldConfiguration,
            CoreDiagnosticsServiceConfiguration newConfiguration)
        {
        }
    }
}
