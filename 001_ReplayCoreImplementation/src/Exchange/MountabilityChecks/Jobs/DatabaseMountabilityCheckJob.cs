/*
 * Child job that checks one Exchange database of a recovery point for mountability. The parent
 * builds its request from one mailstore. When run, the job first rethrows any processing error
 * already recorded for that mailstore. Otherwise it builds an open request from the mounted paths
 * and volumes and passes it to a mount checker created through the factory. Cancellation passes
 * through unchanged, while every other failure is logged and rethrown as
 * MountabilityCheckFailedException with a localized message naming the database and the original
 * error text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Logging;
namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "That's correct")]
    [BackgroundJobStaticInfo(BackgroundJobType.DatabaseMountabilityCheckJob, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class DatabaseMountabilityCheckJob : ChildBackgroundJob, IDatabaseMountabilityCheckJob
    {
        public DatabaseMountabilityCheckJob([NotNull] DatabaseMountabilityCheckJobRequest request)
            : base(request) { }

        /// <summary>
        /// Returns the request given to the constructor as its concrete type.
        /// </summary>
        public new DatabaseMountabilityCheckJobRequest Request
        {
            get { return (DatabaseMountabilityCheckJobRequest)base.Request; }
        }

        [ExternalDependency]
        public IExchangeMountCheckerFactory ExchangeMountCheckerFactory { get; set; }

        [ExternalDependency]
        public IExchangeService ExchangeService { get; set; }

        [ExternalDependency]
        public IMailboxRestoreService MailboxRestoreService { get; set; }

        public Guid MailstoreId
        {
            get { return Request.MailstoreId; }
        }

        protected override Action JobActionInternal
        {
            get { return CheckDatabase; }
        }

        /// <summary>
        /// The parent calls this for each child before the checks run; here it does no work.
        /// </summary>
        public void DetermineAmountOfWorkToDo()
        {
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.MountabilityCheckForDatabase, Request.DatabaseDisplayName);
        }

        private void CheckDatabase()
        {
            // The checker's progress callback is wired to OnProgress before the check starts.
            var mountChecker = ExchangeMountCheckerFactory.Create(CancellationToken, ExchangeService, MailboxRestoreService);
            mountChecker.Progress += OnProgress;
           
            // An error found while gathering this mailstore's details fails the child before any
            // database is opened.
            if (Request.ProcessingError != null)
            {
                throw Request.ProcessingError;
            }
           
            // A fresh id is generated for each attempt, and HideDatabaseOpenedEvent asks that no
            // opened-database event be raised for this check's open.
            var mrDatabaseRequest = new OpenExchangeDatabaseRequest
            {
                Id = Guid.NewGuid().ToString(),
                DisplayName = Request.DatabaseDisplayName,
                DatabaseFilePath = Request.DatabasePath,
                LogsPath = Request.LogsPath,
                SystemPath = Request.SystemPath,
                SystemVolume = Request.SystemVolume,
                DatabaseFileVolume = Request.DatabaseVolume,
                LogsVolume = Request.LogsVolume,
                HideDatabaseOpenedEvent = true,
                ExchangeVersion = Request.ExchangeServerVersion
                
            };
            try
            {
                mountChecker.CheckMailstore(mrDatabaseRequest);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Mailstore {0} is not mountable.", Request.DatabaseDisplayName);
                throw new MountabilityCheckFailedException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.MailStoreIsNotMountable, Request.DatabaseDisplayName, ex.Message));
            }
        }

        private void OnProgress(ulong progress)
        {
            // Adds each reported amount onto the job's progress.
            Progress += progress;
        }
    }
}
