/*
 * Background job that verifies the requested Oracle data files on a mounted volume image with
 * DbVerifyRunner and records the outcome in the image header. InitializeJobInternal creates the
 * per-file result dictionary and hooks the rate handler to the Ended and Changed events. Check
 * runs dbv on each existing file, collecting results and per-file exceptions, and calls
 * SaveCheckResult once the loop completes. SaveCheckResult writes each file's integrity state and
 * an overall OracleCheckResult into the matching database and sets the job to Warning when any
 * file failed or threw. UpdateRateHandler derives processed blocks per second from the same
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;

#pragma warning disable 1591

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
    /// <summary>
    /// Declares the job cancelable, with its progress unit reported as blocks.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.OracleDatabaseIntegrityCheck, IsCancelable = true, JobProgressUnitName = "blocks")]
    public class OracleDatabaseIntegrityCheckJob : ChildBackgroundJob, IOracleDatabaseIntegrityCheckJob
    {
        public OracleDatabaseIntegrityCheckJob(OracleDatabaseIntegrityCheckJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Hides the base property to expose the request with its concrete type; the cast holds
        /// because the only constructor passes that type to the base.
        /// </summary>
        public new OracleDatabaseIntegrityCheckJobRequest Request
        {
            get { return (OracleDatabaseIntegrityCheckJobRequest)base.Request; }
        }

        /// <summary>
        /// Both injected dependencies are dereferenced inside Check, so they must be assigned
        /// before the job action runs.
        /// </summary>
        [ExternalDependency]
        public IProcessRunnerFactory ProcessRunnerFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        protected override Action JobActionInternal
        {
            get { return Check; }
        }

        /// <summary>
        /// The dictionary must exist before Ended or Changed can fire, because UpdateRateHandler
        /// sums it. TotalWork is fixed at 100, so Progress works as a percentage.
        /// </summary>
        protected override void InitializeJobInternal()
        {
            _oracleDataIntegrityCheckResults =
                new Dictionary<Common.Contracts.Metadata.Oracle.OracleDataFile, OracleDataIntegrityCheckResult>();
            Ended += UpdateRateHandler;
            Changed += UpdateRateHandler;

            Phase = OracleLocalization.JobPhasePending;
            Summary = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleDatabaseVerifyCheck, Request.InstanceName);
            TotalWork = 100;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It will fail later")]
        private void Check()
        {
            Phase = OracleLocalization.PhasePerformingOracleIntegrityCheckForDatabase;

            _logger.Debug("Start database verify check for instance '{0}'", Request.InstanceName);

            AggregateException aggregateException = null;

            try
            {
                // The volume image is looked up before any file is checked because SaveCheckResult
                // writes into its header.
                var recoveryPoint = RecoveryPointsProvider.GetRecoveryPoint(Request.RecoveryPointId, false);
                var volumeImage = recoveryPoint.VolumeImages.FirstOrDefault(image => image.Id == Request.VolumeImageId);

                var dataFilesForVerification = Request.DataFiles;

                // Integer division: 3 files give 33 per file and reach 99 before Progress is
                // forced to 100 after the loop. More than 100 files give 0 per step, and an empty
                // list throws DivideByZeroException, which the outer catch rethrows.
                ulong workItemSize = (ulong)(100 / dataFilesForVerification.Count);
                Progress = 0;

                var oracleHomePath = Path.Combine(Request.OracleHomePathOnMountedVolume, "BIN");
                // dbv.exe is looked for in the BIN folder under the mounted Oracle home, and the
                // home itself becomes ORACLE_HOME.
                var runner = new DbVerifyRunner(ProcessRunnerFactory, oracleHomePath, Request.OracleHomePathOnMountedVolume);
                var exceptions = new List<Exception>();

                foreach (var dataFile in dataFilesForVerification)
                {
                    // A cancellation seen here leaves the loop before SaveCheckResult, so the
                    // header is not updated.
                    CancellationToken.ThrowIfCancellationRequested();
                    _logger.Debug("start checking file: {0}:", dataFile.PathOnMountedVolume);

                    // Missing files are skipped without a result entry or a progress step, so they
                    // add nothing to the stored results.
                    if (!File.Exists(dataFile.PathOnMountedVolume))
                    {
                        _logger.Debug("File '{0}' not exists! Skip check.", dataFile.PathOnMountedVolume);
                        continue;
                    }
                    // A failure on one file is logged and kept so the remaining files are still
                    // checked. This also covers Add throwing for a key that is already present.
                    try
                    {
                        var checkResult = runner.Run(dataFile.PathOnMountedVolume, CancellationToken);
                        _oracleDataIntegrityCheckResults.Add(dataFile.DataFile, checkResult);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Failed to check database file: {0}", dataFile.PathOnMountedVolume);
                        exceptions.Add(ex);
                    }

                    // Progress advances for files that threw as well, but not for skipped ones.
                    Progress += workItemSize;
                }

                Progress = 100;

                // The finally runs SaveCheckResult both when every file ran cleanly (the exception
                // is null) and when the aggregate is thrown, so partial results are stored
                // together with the error.
                try
                {
                    if (exceptions.Any())
                    {
                        aggregateException = new AggregateException(exceptions);
                        throw aggregateException;
                    }
                }
                finally
                {
                    SaveCheckResult(aggregateException, volumeImage);
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged here. Only the aggregate thrown above, which
                // SaveCheckResult has recorded as the database's error and a Warning, is not
                // rethrown: cancellation ends the job as canceled, and any other failure (recovery
                // point lookup, header save) fails it.
                _logger.ErrorException(ex, "Failed to check Oracle database instance {0}", Request.InstanceName);
                CancellationToken.ThrowIfCancellationRequested();
                if (ex != aggregateException)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Overall success applies DbVerifyRunner's per-file rule to every stored result and also
        /// requires that no exception was collected. All is true on an empty dictionary, so if
        /// every file was missing the database is marked as successfully checked. For example, a
        /// single file with IndexBlockFailed 2 gives ErrorEncountered even with no exceptions.
        /// </summary>
        private void SaveCheckResult(AggregateException exception, IVolumeImage volumeImage)
        {
            var checkResult = new OracleCheckResult();
            if (exception != null)
            {
                checkResult.LastError = new WCFClientBase.ServerError(exception);
            }

            // The job's own dictionary instance is stored here, not a copy.
            checkResult.IntegrityCheckResults = _oracleDataIntegrityCheckResults;

            var isCheckSuccessful = _oracleDataIntegrityCheckResults
                .All(x => x.Value.DataBlockFailed == 0
                          && x.Value.IndexBlockFailed == 0
                          && (x.Value.LobBlockFailed == 0 || x.Value.LobBlockFailed == -1)
                          && (x.Value.SegBlockFailed == 0 || x.Value.SegBlockFailed == -1)
                          && x.Value.MarkedCorruptBlockCount == 0);

            // Using & on two bools evaluates both sides and gives the same result as &&.
            checkResult.Flags = exception == null & isCheckSuccessful
                ? OracleCheckFlags.AllDataFilesSuccessfullyChecked
                : OracleCheckFlags.ErrorEncountered;

            // Header data files are matched to results by FileId, not by the dictionary's key
            // equality.
            Action<Common.Contracts.Metadata.Oracle.OracleDataFile> updateFileIntegrityState =
                file =>
                {
                    var result =
                        _oracleDataIntegrityCheckResults.FirstOrDefault(result1 => result1.Key.FileId == file.FileId)
                            .Value;
                    file.LastFileIntegrityState = result.LastFileIntegrityState;
                };

            // Single throws unless exactly one database in the header has the requested
            // DatabaseId; such a throw escapes to Check's outer catch and fails the job.
            volumeImage.UpdateHeader(header =>
            {
                var oracleComponents = header.VolumeImageComponents.OracleComponents;
                OracleDatabase database =
                    oracleComponents.Databases.Single(x => x.DatabaseId == Request.DatabaseId);
                var dataFiles = database.DataFiles;
                dataFiles.ForEach(updateFileIntegrityState);
                database.CheckResults = checkResult;
            });

            // The state below is applied to the database read from VolumeImageComponents, which is
            // a separate lookup from the header passed to UpdateHeader.
            var database1 = volumeImage.VolumeImageComponents.OracleComponents.Databases.Single(x => x.DatabaseId == Request.DatabaseId);

            if (checkResult.Flags.HasFlag(OracleCheckFlags.ErrorEncountered))
            {
                database1.CheckResults.SetIntegrityCheckFailedState();
                // The aggregate thrown after this call is swallowed by Check, so the job action
                // returns normally with this Warning status set.
                Status = JobStatus.Warning;
            }
            else
            {
                database1.CheckResults.SetIntegrityCheckPassedState();
            }

            Phase = OracleLocalization.PhasePerformingOracleIntegrityCheckForDatabase;
        }

        /// <summary>
        /// Counts only Data, Other and Index pages; Lob and Seg pages are left out, and an
        /// unreported -1 counter subtracts one. For example, 1000 + 200 + 300 blocks after 10
        /// seconds give a Rate of 150, and before a full second has elapsed the rate is 0.
        /// </summary>
        private void UpdateRateHandler(object sender, BackgroundJobEventArgs backgroundJobEventArgs)
        {
            var value1 = _oracleDataIntegrityCheckResults.Sum(x => x.Value.DataBlockProcessed);
            var value2 = _oracleDataIntegrityCheckResults.Sum(x => x.Value.OtherBlockProcessed);
            var value3 = _oracleDataIntegrityCheckResults.Sum(x => x.Value.IndexBlockProcessed);

            var elapsedSeconds = (long)ElapsedTime.TotalSeconds;
            Rate = elapsedSeconds > 0 ? (value1 + value2 + value3) / elapsedSeconds : 0;
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private Dictionary<Common.Contracts.Metadata.Oracle.OracleDataFile, OracleDataIntegrityCheckResult> _oracleDataIntegrityCheckResults;
    }
}
