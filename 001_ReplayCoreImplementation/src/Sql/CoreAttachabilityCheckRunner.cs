namespace Replay.Core.Implementation.Sql
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;
   using System.Linq;
   using System.Threading;
   using System.Threading.Tasks;

   using Replay.Common.Contracts.Metadata.Sql;
   using Replay.Common.Contracts.Metadata.Sql.Base;
   using Replay.Common.Contracts.Sql;
   using Replay.Common.Contracts.VirtualDiskDriver.Exceptions;
   using Replay.Core.Contracts.RecoveryPoints;
   using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
   using Replay.Common.Implementation.Sql;
   using Replay.Common.Implementation.Utilities.IOWrappers;
   using Replay.Core.Implementation.DatabaseChecks;
   using Replay.Localization.Base.Contracts;
   using Replay.Logging;
   using Database = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Database;
   using Instance = Replay.Core.Contracts.RecoveryPoints.Components.Sql.Instance;

   /// <summary>
   /// Runner which is in charge of running a Check Attachability for SQL databases.
   /// Will interact with the SQL databases in the VMs using the Core instances.
   /// </summary>
   public class CoreAttachabilityCheckRunner : AttachabilityCheckRunner
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      private readonly ICheckJobHelper _checkJobHelper;
      private readonly IRecoveryPoint _recoveryPoint;
      private readonly IDictionary<SqlServerVersion, InstanceCredentials> _instancesConfiguredForAttachability;
      private ICollection<VolumeImageAttachabilityInfo> _groupForAttachCheck;
      private CancellationToken _cancellationToken;
      
      /// <summary>
      /// Initializes a new instance of the <see cref="CoreAttachabilityCheckRunner"/> class.
      /// </summary>
      /// <param name="checkJobHelper">An ICheckJobHelper implementation</param>
      /// <param name="recoveryPoint">The recovery point to check</param>
      /// <param name="instancesConfiguredForAttachability">Mapping between SQL Instance versions (as represented in recovery point)
      /// and their matching SQL Instance versions on the Core VM, where they can be attached</param>
      /// <param name="fileWrapper">A file wrapper</param>
      /// <param name="directoryWrapper">A directory wrapper</param>
      /// <param name="sqlInteractionHelperFactory">A SQL Interaction helper factory</param>
      /// <param name="databaseAttachabilityCheckHelperFactory">A database attachability check helper factory</param>
      public CoreAttachabilityCheckRunner(
         ICheckJobHelper checkJobHelper,
         IRecoveryPoint recoveryPoint,
         IDictionary<SqlServerVersion, InstanceCredentials> instancesConfiguredForAttachability,
         IFileWrapper fileWrapper,
         IDirectoryWrapper directoryWrapper,
         ISqlInteractionHelperFactory sqlInteractionHelperFactory,
         IDatabaseAttachabilityCheckHelperFactory databaseAttachabilityCheckHelperFactory)
         : base(sqlInteractionHelperFactory, databaseAttachabilityCheckHelperFactory, fileWrapper, directoryWrapper)
      {
         _checkJobHelper = checkJobHelper;
         _recoveryPoint = recoveryPoint;
         _instancesConfiguredForAttachability = instancesConfiguredForAttachability;
      }

      /// <summary>
      /// Start the Attachability Check for the recovery point, and returns a synchronization task.
      /// </summary>
      /// <param name="groupForAttachCheck">collection of volume image groups to check attachability for databases on them. Each entry in the collection contain:
      ///    a list of SQL instances, and a collection of volume groups to mount for the databases in the SQL instances</param>
      /// <param name="versionsMap">Mapping between SQL Instance versions (as represented in recovery point) and their compatible hosts for attachability SQL
      /// instances</param>
      /// <param name="cancellationToken">Cancellation token</param>
      public Task StartCheckAttachability(ICollection<VolumeImageAttachabilityInfo> groupForAttachCheck, IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap, CancellationToken cancellationToken)
      {
         // Running is set before the task is queued so a status read right after this call never
         // shows the previous state. An already-canceled token keeps the body from running at all,
         // so a continuation on the canceled task sets the Finished state.
         SetRunningState();
         var task = Task.Factory.StartNew(() => CheckAttachabilityTask(groupForAttachCheck, versionsMap, cancellationToken), cancellationToken);
         task.ContinueWith(t => SetFinishedState(), CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         return task;
      }

      /// <summary>
      /// The method that runs the Check Attachability task
      /// </summary>
      /// <param name="groupForAttachCheck">collection of volume image groups to check attachability for databases on them</param>
      public void CheckAttachabilityTask(ICollection<VolumeImageAttachabilityInfo> groupForAttachCheck, IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap, CancellationToken cancellationToken)
      {
         // The base class calls SelectInstances and SelectDatabaseFilePhysicalPaths back during
         // the check, and they read these fields. They must be set before any mounting or checking
         // starts.
         _groupForAttachCheck = groupForAttachCheck;
         _cancellationToken = cancellationToken;
         // Set again because this method is public and can run without StartCheckAttachability.
         SetRunningState();
         try
         {
            // On a failed mount the helper has already dismounted, marked every database and
            // failed the check, so nothing is attached.
            if (TryMountImagesGroup(groupForAttachCheck))
            {
               try
               {
                  DoGroupAttachabilityCheck(groupForAttachCheck, versionsMap, cancellationToken);
               }
               finally
               {
                  _checkJobHelper.DismountAllMountedVolumeImages();
               }
            }
         }
         finally
         {
            // Finished is reached on success, on mount failure and when cancellation or another
            // exception propagates.
            SetFinishedState();
         }
      }

      /// <summary>
      /// Selects the SQL Instances to be checked according to the job request. Abstract implementation
      /// because there are different sources for instances that need to be checked.
      /// </summary>
      /// <returns>SQl Instances to be checked</returns>
      protected override IEnumerable<InstanceBase> SelectInstances()
      {
         // Flattens instances from every group, including groups that carry none.
         return _groupForAttachCheck.SelectMany(g => g.SqlInstances);
      }

      protected override IEnumerable<DatabaseBase> SelectDatabases(InstanceBase instance)
      {
         var sqlInstance = instance as Instance;
         if (sqlInstance == null)
         {
            throw new ArgumentException("Invalid SQL Instance type specified", "instance");
         }
         
         // Only user databases are checked. Reporting Services and PolyBase databases are left out
         // as well as system ones.
         return sqlInstance.NonSystemDatabases().Where(d => !d.IsReportServiceDatabase() && !d.IsPolyBaseDatabase(instance));
      }

      /// <summary>
      /// When called, return the SQL database file paths to check
      /// </summary>
      /// <param name="instance">The SQL Instance</param>
      /// <param name="database">The database to check</param>
      protected override IEnumerable<string> SelectDatabaseFilePhysicalPaths(InstanceBase instance, DatabaseBase database)
      {
         IList<string> missedFiles = new List<string>();
         // Files that are not found are collected here and then dropped. Only paths that exist on
         // the mounted images are returned.
         return GetMountedDatabaseFiles((Database) database, _recoveryPoint, _cancellationToken, missedFiles);
      }

      /// <summary>
      /// When called, return the missed SQL database file paths to check
      /// </summary>
      /// <param name="instance">The SQL Instance</param>
      /// <param name="database">The database to check</param>
      protected override IEnumerable<string> SelectDatabaseMissedFiles(InstanceBase instance, DatabaseBase database)
      {
         IList<string> missedFiles = new List<string>();
         
         // calling GetMountedDatabaseFiles to add missing database files to the list of missed files
         GetMountedDatabaseFiles((Database) database, _recoveryPoint, _cancellationToken, missedFiles);
         return missedFiles;
      }

      /// <summary>
      /// Iterates the volume images for the databases, mounts them and returns true if successful to the caller thread.
      /// </summary>
      /// <param name="groupsForAttachCheck">a group of VolumeImageAttachabilityInfo that should be mounted in order to test attachability of
      /// databases on volume images</param>
      /// <returns>True if the mount was successful, if not false.</returns>
      [SuppressMessage(
         "Microsoft.Design",
         "CA1031:DoNotCatchGeneralExceptionTypes",
         Justification = "Shouldn't throw, just accommodate exceptions in internal collection")]
      private bool TryMountImagesGroup(ICollection<VolumeImageAttachabilityInfo> groupsForAttachCheck)
      {
         var isSuccessful = false;
         try
         {
            // Iterate the volume images for the databases, and mount all that isn't already mounted
            foreach (var volumeImagesInGroup in groupsForAttachCheck)
            {
               foreach (var databasesInSqlInstance in volumeImagesInGroup.SqlInstances)
               {
                  foreach (var databaseInInstance in databasesInSqlInstance.Databases)
                  {
                     foreach (var databaseFileInfo in _checkJobHelper.GetDatabaseFileLocations(databaseInInstance))
                     {
                        var volumeImage = _checkJobHelper.GetVolumeImageFromPathOrVolumeName(_recoveryPoint, databaseFileInfo.Path, databaseFileInfo.PathVolume);
                        if (volumeImage != null)
                        {
                           _checkJobHelper.MountVolumeImage(volumeImage, true);
                        }
                     }
                  }
               }
            }

            // So far so good? nothing failed with mounting.
            isSuccessful = true;
         }
         catch (OperationCanceledException)
         {
            // This catch can only be reached from inside the loop, so the collection has at least
            // one entry for First().
            _logger.Debug(
               "Mount for group {0} was canceled by user", groupsForAttachCheck.First().VolumeGroupName);
            // Partial mounts are undone before the cancellation is rethrown, so the task ends
            // canceled with nothing left mounted.
            _checkJobHelper.DismountAllMountedVolumeImages();
            throw;
         }
         catch (Exception ex)
         {
            _checkJobHelper.DismountAllMountedVolumeImages();
            // One failing volume marks every non-system database in every group as mount-failed,
            // not only the databases on that volume.
            SetGroupMountFailedState(groupsForAttachCheck, ex);
            _logger.ErrorException(
               ex, "Failed to mount one of the volumes for group {0}",
               groupsForAttachCheck.First().VolumeGroupName);
         
            Exception selectedException;
            // These unsupported-storage exceptions are passed on unchanged so their own message
            // reaches the user. Any other error is wrapped in a localized message naming the first
            // group.
            if (ex is FileSystemIsNotSupportedException || ex is DeduplicationIsNotSupportedException || ex is SingleInstanceStorageNotSupportedException)
            {
               selectedException = ex;
            }
            else
            {
               var message = SafeFormatter.Format(
                  SqlLocalization.Culture,
                  SqlLocalization.AttachabilityCheckFailedForInstancesOfVolumeGroupBecauseItFailedToMount,
                  groupsForAttachCheck.First().VolumeGroupName);
               selectedException = new DatabaseAttachabilityCheckFailedException(message, ex);
            }

            FailAttachabilityCheck(selectedException);
         }

         // True only when every mount call returned without throwing.
         return isSuccessful;
      }
      
      private void DoGroupAttachabilityCheck(IEnumerable<VolumeImageAttachabilityInfo> group, IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsCheckMap, CancellationToken cancellationToken)
      {
         // we may get a group of volume image attachability info which carry no instances, such groups are skipped. 
         foreach (var imageAttachabilityInfo in group.Where(x => x.SqlInstances.Any()))
         {
            try
            {
               Parallel.ForEach(
                  versionsCheckMap,
                  mapItem =>
                  {
                     // Keys are local target versions and values are the recovery point versions
                     // they can host. Example: {2016: [2012, 2014]} checks this group's 2012 and
                     // 2014 instances on the local 2016 instance.
                     var instancesSubset = imageAttachabilityInfo.SqlInstances.Where(x => mapItem.Value.Contains(x.Version));
                     foreach (var instance in instancesSubset)
                     {
                        var checkingInstanceVersion = mapItem.Key;
                        // Every key of the versions map must have credentials configured, or the
                        // indexer throws KeyNotFoundException inside the parallel loop.
                        var instanceCredentials = _instancesConfiguredForAttachability[mapItem.Key];
                        CheckInstanceDatabases(instance, instanceCredentials, checkingInstanceVersion, cancellationToken);
                     }
                  });
            }
            catch (AggregateException e)
            {
               // Parallel.ForEach wraps cancellation in AggregateException. When this token is
               // canceled, it is rethrown as a plain OperationCanceledException so callers see a
               // normal cancellation. Otherwise the aggregate is rethrown.
               if (e.Flatten().InnerExceptions.Any(x => x is OperationCanceledException))
               {
                  cancellationToken.ThrowIfCancellationRequested();
               }

               throw;
            }
         }
      }

      private IEnumerable<string> GetMountedDatabaseFiles(Database database, IRecoveryPoint recoveryPoint, CancellationToken cancellationToken, IList<string> missedFiles)
      {
         var result = new List<string>();
         // Checked once per database, so a cancel stops the path lookup between databases.
         cancellationToken.ThrowIfCancellationRequested();
         var databaseFilesInfos = _checkJobHelper.GetDatabaseFileLocations(database);

         foreach (var databaseFileInfo in databaseFilesInfos)
         {
            var volumeImage = _checkJobHelper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, databaseFileInfo.Path, databaseFileInfo.PathVolume);
            if (volumeImage != null)
            {
               string windowsFilePath = _checkJobHelper.GetPhysicalPathFromPathOnMountedVolumeImage(volumeImage, databaseFileInfo.Path);
               // A path that exists as either a file or a directory is accepted.
               if (FileWrapper.Exists(windowsFilePath) || DirectoryWrapper.Exists(windowsFilePath))
               {
                  result.Add(windowsFilePath);
               }
               else
               {
                  // The missed list records the path from the recovery point metadata, not the
                  // path on the mounted image.
                  missedFiles.Add(databaseFileInfo.Path);
               }
            }
            else
            {
               missedFiles.Add(databaseFileInfo.Path);
            }
         }

         return result;
      }

      private static void SetGroupMountFailedState(IEnumerable<VolumeImageAttachabilityInfo> group, Exception ex)
      {
         // With no exception, databases are still marked mount-failed, but with a null error.
         WCFClientBase.ServerError nonSerializableServerError = null;

         if (ex != null)
         {
            nonSerializableServerError = CreateWcfServerError(ex);
         }

         // NonSystemDatabases is used here, so reporting and PolyBase databases skipped by
         // SelectDatabases are marked as well.
         foreach (var database in group.SelectMany(x => x.SqlInstances).SelectMany(y => y.NonSystemDatabases()))
         {
            database.CheckResults.SetSqlAttachabilityCheckMountFailedState(nonSerializableServerError);
         }
      }

      /// <summary>
      /// Create a WCF server error from a exception.
      /// </summary>
      /// <param name="exception">The exception to convert.</param>
      private static WCFClientBase.ServerError CreateWcfServerError(Exception exception)
      {
         var serializableServerError = Diagnostics.ExceptionBeautifier.CreateServerErrorForException(exception);
         // Fields are copied into the client-side ServerError type stored in the check results.
         var serverError = new WCFClientBase.ServerError
         {
            Message = serializableServerError.Message,
            Detail = serializableServerError.Detail,
            ServerException = serializableServerError.ServerException,
            StackTrace = serializableServerError.StackTrace,
            Type = serializableServerError.Type
         };

         return serverError;
      }
   }
}
