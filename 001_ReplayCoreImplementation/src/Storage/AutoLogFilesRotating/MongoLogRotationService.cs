using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Storage.UserManagement;
using Replay.Logging;

namespace Replay.Core.Implementation.Storage.AutoLogFilesRotating
{
    /// <summary>
    /// Rotates the log of the Core's own MongoDB service (through its administrator account) and removes the rotated
    /// log files older than a time from the folder the service says its log is in.
    /// </summary>
    public class MongoLogRotationService : IMongoLogRotationService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IMongoUserAccountsManager _mongoUserAccountsManager;
        private readonly IMongoServiceController _mongoServiceController;

        public MongoLogRotationService(IMongoUserAccountsManager mongoUserAccountsManager, IMongoServiceController mongoServiceController)
        {
            _mongoUserAccountsManager = mongoUserAccountsManager;
            _mongoServiceController = mongoServiceController;
        }

        public void RemoveOldLogFiles(DateTime olderThan, CancellationToken cancellationToken)
        {
            var logFile = ReadLogFilePath(cancellationToken);
            if (string.IsNullOrEmpty(logFile))
            {
                _logger.Debug("The database service logs to no file, no old log files to remove");
                return;
            }

            // Rotated files are named after the log file with the time of the rotation appended (the pattern alone
            // would also match the log file itself).
            var rotatedPrefix = Path.GetFileName(logFile) + ".";
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(logFile), rotatedPrefix + "*").Where(x => Path.GetFileName(x).StartsWith(rotatedPrefix, StringComparison.Ordinal)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.GetLastWriteTimeUtc(file) < olderThan.ToUniversalTime())
                {
                    File.Delete(file);
                    _logger.Debug("Removed old database log file {0}", file);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's a try method")]
        public bool TryRotateLogFiles(CancellationToken cancellationToken)
        {
            try
            {
                CreateAdminShell().RotateLogFiles(cancellationToken);
                return true;
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "The database log files could not be rotated");
                return false;
            }
        }

        private AdminShell CreateAdminShell()
        {
            return new AdminShell(_mongoUserAccountsManager.ReadCredentialsConfiguration().AdministratorCredentials, _mongoServiceController.ReadConfiguration().LocalPort);
        }

        private string ReadLogFilePath(CancellationToken cancellationToken)
        {
            var options = CreateAdminShell().ReadCommandLineOptions(cancellationToken);
            BsonValue path;
            return options["parsed"].AsBsonDocument.TryGetValue("systemLog", out path) && path.AsBsonDocument.Contains("path")
                ? path["path"].AsString
                : null;
        }

        /// <summary>
        /// The administrator's shell, which also reads the options the service was started with.
        /// </summary>
        private sealed class AdminShell : MongoAdminShell
        {
            public AdminShell(MongoCredentials credentials, int port)
                : base(credentials, port)
            {
            }

            public BsonDocument ReadCommandLineOptions(CancellationToken cancellationToken)
            {
                return ExecuteAgainst(new BsonDocument("getCmdLineOpts", 1), AdminDatabaseName, cancellationToken);
            }
        }
    }
}
