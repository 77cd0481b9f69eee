namespace Replay.Core.Implementation.ApplicationSupport
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Logging;

    /// <summary>
    /// Reads the SQL Server metadata of an agentless virtual machine over a SQL connection to its guest: the instance,
    /// its version, and its databases with their file groups, data files and log files.
    /// </summary>
    public class RemoteSqlMetadataService : IRemoteSqlMetadataService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// How long the Core waits for the guest's SQL Server to accept the connection.
        /// </summary>
        private const int ConnectTimeoutSeconds = 30;

        private const string InstanceQuery =
            "SELECT CAST(SERVERPROPERTY('InstanceName') AS nvarchar(128)), CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))";

        private const string DatabasesQuery =
            "SELECT d.database_id, d.name, d.state, CAST(HAS_DBACCESS(d.name) AS int) FROM sys.databases d ORDER BY d.database_id";

        private const string FilesQuery =
            "SELECT mf.database_id, mf.type, mf.physical_name, mf.data_space_id FROM sys.master_files mf " +
            "WHERE mf.type IN (0, 1) ORDER BY mf.database_id, mf.file_id";

        /// <summary>
        /// The databases that SQL Server creates for itself.
        /// </summary>
        private static readonly string[] SystemDatabaseNames = { "master", "model", "msdb", "tempdb" };

        public Task<SqlMetadata> GetSqlMetadataAsync(string hostName, MetadataCredentials metadataCredentials, string instanceName)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                throw new ArgumentNullException("hostName");
            }

            return Task.Factory.StartNew(() => ReadSqlMetadata(hostName, metadataCredentials, instanceName));
        }

        public void TestSqlConnection(string address, string instanceName, MetadataCredentials metadataCredentials, string initialDatabase)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentNullException("address");
            }

            using (var connection = new SqlConnection(BuildConnectionString(address, instanceName, metadataCredentials, initialDatabase)))
            {
                connection.Open();
                _logger.Debug("Connection to the SQL Server instance '{0}' of '{1}' succeeded", instanceName, address);
            }
        }

        /// <summary>
        /// The connection string to the instance: the instance's own SQL credentials when the metadata credentials name
        /// it (by instance name, ignoring case), SQL Server authentication unless they ask for Windows authentication;
        /// otherwise the default credentials, or the guest credentials themselves, as a Windows login.
        /// </summary>
        public static string BuildConnectionString(string address, string instanceName, MetadataCredentials metadataCredentials, string initialDatabase)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(instanceName) || string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? address
                    : address + "\\" + instanceName,
                ConnectTimeout = ConnectTimeoutSeconds,
                Pooling = false
            };

            if (!string.IsNullOrEmpty(initialDatabase))
            {
                builder.InitialCatalog = initialDatabase;
            }

            var instanceCredentials = FindInstanceCredentials(metadataCredentials, instanceName);
            BaseCredentials credentials = instanceCredentials;
            if (credentials == null && metadataCredentials != null)
            {
                credentials = metadataCredentials.DefaultCredentials != null && !string.IsNullOrEmpty(metadataCredentials.DefaultCredentials.UserName)
                    ? metadataCredentials.DefaultCredentials
                    : metadataCredentials;
            }

            if (credentials == null || string.IsNullOrEmpty(credentials.UserName))
            {
                builder.IntegratedSecurity = true;
                return builder.ConnectionString;
            }

            // A SQL login unless Windows authentication is asked for; a Windows login carries its domain ("DOMAIN\user").
            builder.IntegratedSecurity = instanceCredentials == null || instanceCredentials.UseWindowsAuthentication;
            builder.UserID = credentials.UserName;
            builder.Password = credentials.PasswordDecrypted ?? credentials.Password;
            return builder.ConnectionString;
        }

        private static InstanceCredentials FindInstanceCredentials(MetadataCredentials metadataCredentials, string instanceName)
        {
            if (metadataCredentials == null || metadataCredentials.SqlCredentials == null || metadataCredentials.SqlCredentials.InstancesCredentials == null)
            {
                return null;
            }

            return metadataCredentials.SqlCredentials.InstancesCredentials.FirstOrDefault(
                credentials => credentials != null && string.Equals(credentials.InstanceName ?? string.Empty, instanceName ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private static SqlMetadata ReadSqlMetadata(string hostName, MetadataCredentials metadataCredentials, string instanceName)
        {
            var metadata = new SqlMetadata { Instances = new List<Instance>() };

            using (var connection = new SqlConnection(BuildConnectionString(hostName, instanceName, metadataCredentials, "master")))
            {
                connection.Open();

                var instance = new Instance { Databases = new List<Database>(), IsRunning = true };
                using (var command = new SqlCommand(InstanceQuery, connection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        instance.Name = reader.IsDBNull(0) ? "MSSQLSERVER" : reader.GetString(0);
                        instance.VersionNumber = reader.IsDBNull(1) ? null : reader.GetString(1);
                        instance.Version = ToSqlServerVersion(instance.VersionNumber);
                    }
                }

                var databases = new Dictionary<int, Database>();
                using (var command = new SqlCommand(DatabasesQuery, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var database = new Database
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            // sys.databases.state: 0 = ONLINE.
                            IsOnline = Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture) == 0,
                            IsAccessible = !reader.IsDBNull(3) && reader.GetInt32(3) == 1
                        };
                        database.IsSystemDatabase = SystemDatabaseNames.Contains(database.Name, StringComparer.OrdinalIgnoreCase);
                        databases[database.Id] = database;
                        instance.Databases.Add(database);
                    }
                }

                using (var command = new SqlCommand(FilesQuery, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Database database;
                        if (!databases.TryGetValue(reader.GetInt32(0), out database))
                        {
                            continue;
                        }

                        var path = reader.GetString(2);
                        // sys.master_files.type: 0 = data (rows), 1 = log.
                        if (Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) == 1)
                        {
                            database.LogFiles.Add(new LogFile { Path = path, DisplayPath = path });
                        }
                        else
                        {
                            // The file groups of a database are named only inside it; from master they are told apart by
                            // their data space, 1 being the primary one.
                            var dataSpaceId = Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture);
                            var groupName = dataSpaceId == 1 ? "PRIMARY" : "FileGroup" + dataSpaceId.ToString(CultureInfo.InvariantCulture);
                            var fileGroup = database.FileGroups.FirstOrDefault(group => group.Name == groupName);
                            if (fileGroup == null)
                            {
                                fileGroup = new FileGroup { Name = groupName, DataFiles = new List<DataFile>() };
                                database.FileGroups.Add(fileGroup);
                            }

                            fileGroup.DataFiles.Add(new DataFile { Path = path, DisplayPath = path });
                        }
                    }
                }

                metadata.Instances.Add(instance);
            }

            metadata.IsSqlServerInstalled = metadata.Instances.Any();
            _logger.Debug("Read the SQL Server metadata of '{0}': {1} instance(s)", hostName, metadata.Instances.Count);
            return metadata;
        }

        /// <summary>
        /// The version from the major number of the product version ("13.0.5026.0" is SQL Server 2016).
        /// </summary>
        public static SqlServerVersion ToSqlServerVersion(string productVersion)
        {
            Version version;
            if (string.IsNullOrEmpty(productVersion) || !Version.TryParse(productVersion, out version))
            {
                return SqlServerVersion.Unknown;
            }

            // 10.50 is SQL Server 2008 R2; the other versions count in tens (9 = 2005 = 90, 13 = 2016 = 130).
            var value = version.Major == 10 && version.Minor >= 50 ? 105 : version.Major * 10;
            return Enum.IsDefined(typeof(SqlServerVersion), value) ? (SqlServerVersion)value : SqlServerVersion.Unknown;
        }
    }
}
