namespace Replay.Core.Implementation.Sql
{
   using System;
   using System.Collections.Generic;
   using System.Threading;

   using Replay.Common.Contracts.Metadata.Sql;
   using Replay.Common.Contracts.Sql;
   using Replay.Common.Implementation.Sql;
   using Replay.Common.Implementation.Utilities.IOWrappers;
   using Replay.Core.Contracts.RecoveryPoints;
   using Replay.Core.Contracts.Sql;
   using Replay.Core.Implementation.DatabaseChecks;
   using Replay.Logging;

   /// <summary>
   /// Runner which is in charge of running a Check Attachability for SQL databases.
   /// Will interact with the SQL databases in the VMs using the Core instances.
   /// </summary>
   public sealed class CoreAttachabilityExecutor : IAttachabilityExecutor, IDisposable
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      private readonly CoreAttachabilityCheckRunner _attachabilityCheckRunner;

      private System.Threading.Tasks.Task _attachabilityCheckRunnerTask;
      private CancellationTokenSource _attachabilityCheckCancellationTokenSource;

      /// <summary>
      /// Initializes a new instance of the <see cref="CoreAttachabilityExecutor"/> class.
      /// </summary>
      /// <param name="checkJobHelper">An ICheckJobHelper implementation</param>
      /// <param name="recoveryPoint">The recovery point to check</param>
      /// <param name="instancesConfiguredForAttachability">Mapping between SQL Instance versions (as represented in recovery point)
      /// and their matching SQL Instance versions on the Core VM, where they can be attached</param>
      /// <param name="fileWrapper">The file wrapper</param>
      /// <param name="directoryWrapper">The directory wrapper</param>
      /// <param name="sqlInteractionHelperFactory">The sql interaction helper factory</param>
      /// <param name="databaseAttachabilityCheckHelperFactory">Database Attachability Check Helper Factory instance</param>
      /// <param name="attachabilitySettings">Attachability settings</param>
      public CoreAttachabilityExecutor(
         ICheckJobHelper checkJobHelper,
         IRecoveryPoint recoveryPoint,
         IDictionary<SqlServerVersion, InstanceCredentials> instancesConfiguredForAttachability,
         IFileWrapper fileWrapper,
         IDirectoryWrapper directoryWrapper,
         ISqlInteractionHelperFactory sqlInteractionHelperFactory,
         IDatabaseAttachabilityCheckHelperFactory databaseAttachabilityCheckHelperFactory,
         AttachabilitySettings attachabilitySettings)
      {
         // Settings are read once here. The runner keeps the values it was built with.
         _attachabilityCheckRunner = new CoreAttachabilityCheckRunner(
            checkJobHelper,
            recoveryPoint,
            instancesConfiguredForAttachability,
            fileWrapper,
            directoryWrapper,
            sqlInteractionHelperFactory,
            databaseAttachabilityCheckHelperFactory)
            {
               ConnectionTimeout = attachabilitySettings.ConnectionTimeout,
               ExecutionTimeout = attachabilitySettings.ExecutionTimeout,
               SqlDatabaseLockTimeout = attachabilitySettings.SqlDatabaseLockTimeout,
               MaxRetries = attachabilitySettings.MaxRetries,
               MaxDetachRetries = attachabilitySettings.MaxDetachRetries,
               SkipCheckWhenFileStreamPathTooLong = attachabilitySettings.SkipCheckWhenFileStreamPathTooLong,
               NonPooledConnection = attachabilitySettings.NonPooledConnection
            };
      }


      ~CoreAttachabilityExecutor()
      {
         // The finalizer does nothing. The token source and task are managed objects, so canceling
         // happens only on an explicit Dispose.
         Dispose(false);
      }

      /// <summary>
      /// Start the database attachability check on core.
      /// </summary>
      /// <param name="groupForAttachCheck">collection of volume image groups to check attachability for databases on them. Each entry in the collection contain:
      ///    a list of SQL instances, and a collection of volume groups to mount for the databases in the SQL instances</param>
      /// <param name="versionsMap">Mapping between SQL Instance versions (as represented in recovery point) and their compatible hosts for attachability SQL
      /// instances</param>
      /// <param name="cancellationToken">Cancellation token</param>
      public void StartAttachabilityCheck(ICollection<VolumeImageAttachabilityInfo> groupForAttachCheck, IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>>versionsMap, CancellationToken cancellationToken)
      {

         _logger.Debug("Starting Attachability Check on the Core");
         // An executor runs once. The task reference is never cleared, so even a finished run
         // blocks a second start.
         if (_attachabilityCheckRunnerTask != null)
         {
            throw new InvalidOperationException("Cannot start twice");
         }
         
         // A caller that has already canceled gets the exception here, before a linked source or
         // task is created.
         cancellationToken.ThrowIfCancellationRequested();
         // The linked source lets Dispose cancel the run without touching the caller's token. A
         // cancel from the caller still reaches the run.
         _attachabilityCheckCancellationTokenSource = cancellationToken.CreateLinkedSource();
         _attachabilityCheckRunnerTask = _attachabilityCheckRunner.StartCheckAttachability(groupForAttachCheck, versionsMap, _attachabilityCheckCancellationTokenSource.Token);
      }

      /// <summary>
      /// Retrieves the current status of the check attachability 
      /// </summary>
      /// <returns>CheckAttachabilityStatus</returns>
      public AttachabilityCheckStatus GetAttachabilityCheckStatus()
      {
         // Can be polled while the task is still running.
         return _attachabilityCheckRunner.GetStatus();
      }

      /// <summary>
      /// Dispose the executor.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      private void Dispose(bool disposing)
      {
         if (!disposing)
         {
            return;
         }
         // Cancels only a run in progress. Dispose before start, or after completion, has no
         // effect.
         if (_attachabilityCheckRunnerTask != null && !_attachabilityCheckRunnerTask.IsCompleted )
         {
            _attachabilityCheckCancellationTokenSource.Cancel();
         }
      }
   }
}
