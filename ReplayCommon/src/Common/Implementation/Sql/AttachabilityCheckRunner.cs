/*
 * Checks that databases can be attached to a SQL Server instance, using protected methods that a
 * subclass calls and abstract selectors that it fills in with instances, databases, file paths and
 * missing files. For each database, missing files fail the check, a path that is too long can skip
 * it, and otherwise the files are attached under a fresh temporary name, checked for being online
 * and detached, with configurable retries. All results go into one tree of instance and database
 * entries guarded by _sync, which GetStatus returns as copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Logging;
using WCFClientBase;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// Checks that databases attach to a SQL Server instance: each database's files are attached under a
    /// temporary name, the database must come online, and it is detached again. Keeps the status of
    /// every instance and database checked.
    /// </summary>
    public abstract class AttachabilityCheckRunner
    {
        /// <summary>
        /// The longest path SQL Server takes for a FILESTREAM file.
        /// </summary>
        private const int MaxFileStreamPathLength = 259;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards _status and every entry in it; entries fetched earlier are still only changed
        /// under this lock.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;
        private readonly IDatabaseAttachabilityCheckHelperFactory _databaseAttachabilityCheckHelperFactory;
        private readonly AttachabilityCheckStatus _status = new AttachabilityCheckStatus { State = AttachabilityCheckState.NotStarted };

        protected AttachabilityCheckRunner(
            ISqlInteractionHelperFactory sqlInteractionHelperFactory,
            IDatabaseAttachabilityCheckHelperFactory databaseAttachabilityCheckHelperFactory,
            IFileWrapper fileWrapper,
            IDirectoryWrapper directoryWrapper)
        {
            _sqlInteractionHelperFactory = sqlInteractionHelperFactory;
            _databaseAttachabilityCheckHelperFactory = databaseAttachabilityCheckHelperFactory;
            FileWrapper = fileWrapper;
            DirectoryWrapper = directoryWrapper;
            // With both counts at 1, an attach and a detach are each tried once unless the
            // settings are changed.
            MaxRetries = 1;
            MaxDetachRetries = 1;
        }

        public TimeSpan ConnectionTimeout { get; set; }

        public TimeSpan ExecutionTimeout { get; set; }

        public TimeSpan SqlDatabaseLockTimeout { get; set; }

        /// <summary>
        /// How many times an attach is tried before the database counts as failed.
        /// </summary>
        public int MaxRetries { get; set; }

        /// <summary>
        /// How many times a detach is tried.
        /// </summary>
        public int MaxDetachRetries { get; set; }

        /// <summary>
        /// Skips, instead of failing, a database with a file whose path is too long for SQL Server.
        /// </summary>
        public bool SkipCheckWhenFileStreamPathTooLong { get; set; }

        public bool NonPooledConnection { get; set; }

        protected IFileWrapper FileWrapper { get; private set; }

        protected IDirectoryWrapper DirectoryWrapper { get; private set; }

        /// <summary>
        /// A copy of the status as it is now.
        /// </summary>
        public AttachabilityCheckStatus GetStatus()
        {
            // The copy is made under the lock, so a caller sees one consistent moment even while
            // checks keep writing.
            lock (_sync)
            {
                return new AttachabilityCheckStatus
                {
                    State = _status.State,
                    Instances = _status.Instances.Select(Copy).ToList()
                };
            }
        }

        protected abstract IEnumerable<InstanceBase> SelectInstances();

        protected abstract IEnumerable<DatabaseBase> SelectDatabases(InstanceBase instance);

        /// <summary>
        /// The paths, as the instance reaches them, of the database's files.
        /// </summary>
        protected abstract IEnumerable<string> SelectDatabaseFilePhysicalPaths(InstanceBase instance, DatabaseBase database);

        /// <summary>
        /// The database's files that are not there.
        /// </summary>
        protected abstract IEnumerable<string> SelectDatabaseMissedFiles(InstanceBase instance, DatabaseBase database);

        protected void SetRunningState()
        {
            lock (_sync)
            {
                _status.State = AttachabilityCheckState.InProgress;
            }
        }

        protected void SetFinishedState()
        {
            lock (_sync)
            {
                _status.State = AttachabilityCheckState.Finished;
                // Databases still InProgress are marked Finished without a failure. Instance
                // entries keep whatever state they have.
                foreach (var database in _status.Instances.SelectMany(x => x.Databases).Where(x => x.State == AttachabilityCheckState.InProgress))
                {
                    database.State = AttachabilityCheckState.Finished;
                }
            }
        }

        /// <summary>
        /// Fails the check of every instance selected with the exception given.
        /// </summary>
        protected void FailAttachabilityCheck(Exception exception)
        {
            // Calls SelectInstances outside the lock, and creates entries for instances that had
            // none yet.
            foreach (var instance in SelectInstances())
            {
                FailInstance(instance.Name, exception);
            }
        }

        /// <summary>
        /// Checks the databases of the instance through the instance of the Core that the credentials name.
        /// </summary>
        protected void CheckInstanceDatabases(InstanceBase instance, InstanceCredentials credentials, SqlServerVersion checkingInstanceVersion, CancellationToken cancellationToken)
        {
            // Creates the instance entry, InProgress, before connecting, so the instance shows in
            // the status even if the connection fails.
            GetInstanceStatus(instance.Name);
            ISqlInteractionHelper sqlInteractionHelper;
            try
            {
                sqlInteractionHelper = _sqlInteractionHelperFactory.Create(
                    ServerConnectionHelper.ToConnectionInfo(credentials),
                    ConnectionTimeout,
                    false,
                    ExecutionTimeout,
                    SqlDatabaseLockTimeout,
                    NonPooledConnection);
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Cannot connect to SQL Server instance '{0}' ({1}) to check the databases of '{2}'.", credentials.InstanceName, checkingInstanceVersion, instance.Name);
                // The instance fails as a whole and none of its databases get entries.
                FailInstance(instance.Name, exception);
                return;
            }

            // Both helpers are disposed when the loop ends or throws, the check helper first.
            using (sqlInteractionHelper)
            using (var helper = _databaseAttachabilityCheckHelperFactory.Create(sqlInteractionHelper))
            {
                foreach (var database in SelectDatabases(instance))
                {
                    // Checked between databases: cancelling throws OperationCanceledException,
                    // leaving the databases already checked Finished and the rest without entries.
                    cancellationToken.ThrowIfCancellationRequested();
                    CheckDatabase(helper, instance, database);
                }
            }
        }

        private void CheckDatabase(IDatabaseAttachabilityCheckHelper helper, InstanceBase instance, DatabaseBase database)
        {
            // Marks the entry InProgress again even if a previous run left it Finished.
            var status = GetDatabaseStatus(instance.Name, database.Name);
            var missedFiles = SelectDatabaseMissedFiles(instance, database).ToList();
            if (missedFiles.Count > 0)
            {
                // The message lists every missing file, comma separated. The entry ends with
                // IsCheckFailed and IsDatabaseFileMissed both true, and no attach is tried.
                var exception = new FileNotFoundException(string.Format(CultureInfo.InvariantCulture,
                    "The files of database '{0}' are missing: {1}", database.Name, string.Join(", ", missedFiles)));
                Finish(status, exception, isFileMissed: true);
                return;
            }

            var paths = SelectDatabaseFilePhysicalPaths(instance, database).ToList();
            // Only the first path over 259 characters is reported. When skipping is off, the
            // attach goes ahead with that path.
            var tooLong = paths.FirstOrDefault(x => x.Length > MaxFileStreamPathLength);
            if (tooLong != null && SkipCheckWhenFileStreamPathTooLong)
            {
                lock (_sync)
                {
                    status.IsDatabaseAttachabilitySkipped = true;
                    status.SkipReason = string.Format(CultureInfo.InvariantCulture, "The path '{0}' is too long for SQL Server.", tooLong);
                    status.State = AttachabilityCheckState.Finished;
                }

                return;
            }

            // "N" gives 32 hex digits with no dashes. The same name is used on every attempt, and
            // it is never the database's own name.
            var temporaryName = "AttachabilityCheck_" + Guid.NewGuid().ToString("N");
            Exception failure = null;
            // Math.Max makes zero or a negative count still try once. Only an exception leads to
            // another attempt; a database that attaches but is not online ends the loop with a
            // failure.
            for (var attempt = 1; attempt <= Math.Max(1, MaxRetries); attempt++)
            {
                try
                {
                    helper.AttachDatabase(temporaryName, paths);
                    // Resets any failure from an earlier attempt. For example, with MaxRetries 3,
                    // two throwing attaches followed by an online database finish with no failure.
                    failure = helper.IsDatabaseOnline(temporaryName)
                        ? null
                        : new DatabaseAttachabilityCheckFailedException(string.Format(CultureInfo.InvariantCulture, "Database '{0}' did not come online after it was attached.", database.Name));
                    // Detach never throws, so the break always follows it.
                    Detach(helper, temporaryName);
                    break;
                }
                catch (Exception exception)
                {
                    _logger.DebugException(exception, "Attempt {0} to attach database '{1}' failed.", attempt, database.Name);
                    failure = exception;
                }
            }

            Finish(status, failure, isFileMissed: false);
        }

        private void Detach(IDatabaseAttachabilityCheckHelper helper, string databaseName)
        {
            // Detach failures never fail the database check. With MaxDetachRetries 2, one failure
            // followed by a success just returns; two failures log a warning and return.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    helper.DetachDatabase(databaseName);
                    return;
                }
                catch (Exception exception)
                {
                    if (attempt >= Math.Max(1, MaxDetachRetries))
                    {
                        _logger.WarnException(exception, "Cannot detach database '{0}'.", databaseName);
                        return;
                    }
                }
            }
        }

        private void Finish(DatabaseCheckStatus status, Exception failure, bool isFileMissed)
        {
            lock (_sync)
            {
                // Overwrites every result field, so a null failure marks the database as passed
                // and clears any earlier reason. IsDatabaseAttachabilitySkipped is not touched.
                status.IsCheckFailed = failure != null;
                status.IsDatabaseFileMissed = isFileMissed;
                status.FailureReason = failure == null ? null : failure.Message;
                status.FailureException = failure == null ? null : new ServerError(failure);
                status.State = AttachabilityCheckState.Finished;
            }
        }

        private void FailInstance(string instanceName, Exception exception)
        {
            // Only the instance entry changes; its database entries keep their own states.
            var status = GetInstanceStatus(instanceName);
            lock (_sync)
            {
                status.IsCheckFailed = true;
                status.FailureReason = exception.Message;
                status.FailureException = new ServerError(exception);
                status.State = AttachabilityCheckState.Finished;
            }
        }

        private InstanceCheckStatus GetInstanceStatus(string instanceName)
        {
            lock (_sync)
            {
                // Names are matched with ordinal, case-sensitive string equality.
                var status = _status.Instances.FirstOrDefault(x => x.InstanceName == instanceName);
                if (status == null)
                {
                    status = new InstanceCheckStatus { InstanceName = instanceName, State = AttachabilityCheckState.InProgress };
                    _status.Instances.Add(status);
                }

                return status;
            }
        }

        private DatabaseCheckStatus GetDatabaseStatus(string instanceName, string databaseName)
        {
            // The instance entry is created if it is missing, and the lock is taken again for the
            // database lookup.
            var instance = GetInstanceStatus(instanceName);
            lock (_sync)
            {
                var status = instance.Databases.FirstOrDefault(x => x.DatabaseName == databaseName);
                if (status == null)
                {
                    status = new DatabaseCheckStatus { DatabaseName = databaseName };
                    instance.Databases.Add(status);
                }

                status.State = AttachabilityCheckState.InProgress;
                return status;
            }
        }

        private static InstanceCheckStatus Copy(InstanceCheckStatus instance)
        {
            // Copies every entry field by field, so later changes to the live tree do not show in
            // a returned status, though FailureException objects are shared by reference.
            return new InstanceCheckStatus
            {
                InstanceName = instance.InstanceName,
                State = instance.State,
                IsCheckFailed = instance.IsCheckFailed,
                FailureReason = instance.FailureReason,
                FailureException = instance.FailureException,
                Databases = instance.Databases.Select(x => new DatabaseCheckStatus
                {
                    DatabaseName = x.DatabaseName,
                    State = x.State,
                    IsCheckFailed = x.IsCheckFailed,
                    FailureReason = x.FailureReason,
                    FailureException = x.FailureException,
                    IsDatabaseFileMissed = x.IsDatabaseFileMissed,
                    IsDatabaseAttachabilitySkipped = x.IsDatabaseAttachabilitySkipped,
                    SkipReason = x.SkipReason
                }).ToList()
            };
        }
    }
}
