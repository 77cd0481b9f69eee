/*
 * Gathers SQL Server metadata from a remote guest and checks whether a connection can be opened.
 * GetSqlMetadata first lists instance names: the one asked for, or those DiscoverInstances gets
 * from the browser. ReadInstance then opens one connection per instance and runs three queries in
 * turn, filling an Instance with its version, databases and files. BuildConnectionString is shared
 * with TestSqlConnection and turns an address, an instance and the credentials picked by
 * SelectCredentials into a connection string. Nothing is kept between calls, and each call opens
 * its own connections.
 */
namespace Replay.Core.Implementation.ApplicationSupport
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Logging;

    /// <summary>
    /// Reads SQL Server metadata of an agentless virtual machine's guest over the network: the instances
    /// come from the guest's SQL Server Browser (UDP 1434; the default instance when it does not answer),
    /// and each instance is asked for its version, databases and their files. Credentials given for an
    /// instance win over the default ones; a user name with a domain, or Windows authentication asked for,
    /// connects with the Core's own Windows identity, any other user name as a SQL Server login.
    /// </summary>
    public class RemoteSqlMetadataService : IRemoteSqlMetadataService
    {
        public const string DefaultInstanceName = "MSSQLSERVER";

        private const int SqlBrowserPort = 1434;
        /// <summary>
        /// Used as the socket's receive timeout. A guest that stays silent this long makes Receive
        /// throw a SocketException, and discovery falls back to the default instance.
        /// </summary>
        private const int BrowserTimeoutMilliseconds = 3000;
        private const int ConnectTimeoutSeconds = 15;

        /// <summary>
        /// Returns one row: the product version as text, later parsed by ToSqlServerVersion, and
        /// the cluster flag. ISNULL turns a NULL cluster property into 0, so such an instance
        /// counts as not clustered.
        /// </summary>
        private const string InstanceQuery =
            "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')), CONVERT(int, ISNULL(SERVERPROPERTY('IsClustered'), 0))";

        /// <summary>
        /// HAS_DBACCESS gives 1 when the connected login can use the database. ISNULL maps its NULL
        /// to 0, which leaves IsAccessible false.
        /// </summary>
        private const string DatabasesQuery =
            "SELECT d.database_id, d.name, d.state_desc, ISNULL(HAS_DBACCESS(d.name), 0) FROM sys.databases d ORDER BY d.database_id";

        /// <summary>
        /// Ordered so that the files of one database arrive together and in file_id order.
        /// ReadInstance attaches them to the databases by database_id.
        /// </summary>
        private const string FilesQuery =
            "SELECT mf.database_id, mf.type, mf.data_space_id, mf.physical_name FROM sys.master_files mf ORDER BY mf.database_id, mf.file_id";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public Task<SqlMetadata> GetSqlMetadataAsync(string hostName, MetadataCredentials metadataCredentials, string instanceName)
        {
            // The network and SQL calls block, so the work runs on a pool thread. Exceptions that
            // GetSqlMetadata lets through fault the returned task.
            return Task.Run(() => GetSqlMetadata(hostName, metadataCredentials, instanceName));
        }

        public void TestSqlConnection(string address, string instanceName, MetadataCredentials metadataCredentials, string initialDatabase)
        {
            // Only opens and disposes the connection. A failure to connect or log in surfaces from
            // Open as an exception to the caller, so a normal return means success.
            using (var connection = new SqlConnection(BuildConnectionString(address, instanceName, metadataCredentials, initialDatabase)))
            {
                connection.Open();
            }
        }

        /// <summary>
        /// An instance that cannot be read stays in the list, not running, with its error.
        /// </summary>
        private SqlMetadata GetSqlMetadata(string hostName, MetadataCredentials metadataCredentials, string instanceName)
        {
            var metadata = new SqlMetadata();
            // A null or empty name triggers discovery, which always yields at least the default
            // instance. A given name is read without asking the browser.
            var instanceNames = string.IsNullOrEmpty(instanceName) ? DiscoverInstances(hostName) : new List<string> { instanceName };

            foreach (var name in instanceNames)
            {
                var instance = new Instance { Name = name };
                // Only these two exception types are caught. Any other exception ends the whole
                // read, and no SqlMetadata is returned.
                try
                {
                    ReadInstance(hostName, metadataCredentials, instance);
                    // Set only after every query has succeeded. A failure part way leaves fields
                    // already read, such as the version, on the instance, with IsRunning false.
                    instance.IsRunning = true;
                }
                catch (Exception e) when (e is SqlException || e is InvalidOperationException)
                {
                    Logger.Warn("SQL Server instance '{0}' on '{1}' cannot be read: {2}", name, hostName, e.Message);
                    instance.IsRunning = false;
                    instance.MetadataError = new WCFClientBase.ServerError(e);
                }

                metadata.Instances.Add(instance);
            }

            // True whenever an instance name was listed, including instances that could not be
            // read.
            metadata.IsSqlServerInstalled = metadata.Instances.Any();
            return metadata;
        }

        private static void ReadInstance(string hostName, MetadataCredentials metadataCredentials, Instance instance)
        {
            // No initial database is passed, so the login's default database is used.
            // sys.databases and sys.master_files are server-wide views and give the same rows from
            // any database.
            using (var connection = new SqlConnection(BuildConnectionString(hostName, instance.Name, metadataCredentials, null)))
            {
                connection.Open();

                using (var command = new SqlCommand(InstanceQuery, connection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        instance.VersionNumber = reader.IsDBNull(0) ? null : reader.GetString(0);
                        instance.Version = ToSqlServerVersion(instance.VersionNumber);
                        instance.IsCluster = !reader.IsDBNull(1) && reader.GetInt32(1) == 1;
                    }
                }

                // Keyed by database_id so that the files query can find each file's database.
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
                            IsOnline = string.Equals(reader.GetString(2), "ONLINE", StringComparison.OrdinalIgnoreCase),
                            IsAccessible = Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture) == 1
                        };
                        // master, tempdb, model and msdb
                        database.IsSystemDatabase = database.Id <= 4;
                        databases[database.Id] = database;
                    }
                }

                using (var command = new SqlCommand(FilesQuery, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Database database;
                        // Files whose database_id did not come back from the databases query are
                        // skipped.
                        if (!databases.TryGetValue(reader.GetInt32(0), out database))
                        {
                            continue;
                        }

                        var path = reader.GetString(3);
                        // type 1 is a transaction log file; every other file holds data.
                        if (Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) == 1)
                        {
                            database.LogFiles.Add(new LogFile { Path = path, DisplayPath = path });
                        }
                        else
                        {
                            // data_space_id 1 becomes PRIMARY, and any other id is named by its
                            // number, e.g. 3 gives FILEGROUP3. Data files with the same id
                            // therefore share one group.
                            var dataSpaceId = Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture);
                            var fileGroupName = dataSpaceId == 1 ? "PRIMARY" : "FILEGROUP" + dataSpaceId.ToString(CultureInfo.InvariantCulture);
                            var fileGroup = database.FileGroups.FirstOrDefault(fg => fg.Name == fileGroupName);
                            if (fileGroup == null)
                            {
                                fileGroup = new FileGroup { Name = fileGroupName, DataFiles = new List<DataFile>() };
                                database.FileGroups.Add(fileGroup);
                            }

                            fileGroup.DataFiles.Add(new DataFile { Path = path, DisplayPath = path });
                        }
                    }
                }

                instance.Databases = databases.Values.ToList();
            }
        }

        /// <summary>
        /// Asks the guest's SQL Server Browser for its instances (a CLNT_UCAST_EX request). The answer
        /// lists "ServerName;X;InstanceName;Y;..." entries separated by ";;".
        /// </summary>
        private static List<string> DiscoverInstances(string hostName)
        {
            var result = new List<string>();
            try
            {
                using (var client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = BrowserTimeoutMilliseconds;
                    // Connect only fixes the UDP peer, and nothing is sent until Send. A host name
                    // that cannot be resolved throws a SocketException here.
                    client.Connect(hostName, SqlBrowserPort);
                    client.Send(new byte[] { 0x03 }, 1);
                    System.Net.IPEndPoint remote = null;
                    var response = client.Receive(ref remote);
                    // The answer starts with 0x05 and a two-byte length.
                    var text = response.Length > 3 ? Encoding.ASCII.GetString(response, 3, response.Length - 3) : string.Empty;
                    // A reply of three bytes or fewer gives empty text and no names, which leads
                    // to the default instance below.
                    result.AddRange(ParseBrowserResponse(text));
                }
            }
            catch (SocketException e)
            {
                // Only socket errors are caught here; any other exception leaves the method.
                Logger.Debug("SQL Server Browser on '{0}' does not answer ({1}); reading the default instance", hostName, e.Message);
            }

            // Also reached when the browser answered but listed no instance name.
            if (!result.Any())
            {
                result.Add(DefaultInstanceName);
            }

            return result;
        }

        /// <summary>
        /// Example: for "ServerName;HOST;InstanceName;SQLEXPRESS;IsClustered;No;;" the split on
        /// ";;" gives one entry with the pairs (ServerName, HOST), (InstanceName, SQLEXPRESS) and
        /// (IsClustered, No), and only SQLEXPRESS is yielded. A lone trailing item without a value
        /// is ignored by the i + 1 test.
        /// </summary>
        internal static IEnumerable<string> ParseBrowserResponse(string text)
        {
            foreach (var entry in text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(';');
                for (int i = 0; i + 1 < parts.Length; i += 2)
                {
                    if (string.Equals(parts[i], "InstanceName", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(parts[i + 1]))
                    {
                        yield return parts[i + 1];
                    }
                }
            }
        }

        internal static string BuildConnectionString(string address, string instanceName, MetadataCredentials metadataCredentials, string initialDatabase)
        {
            // The default instance, named as empty or as MSSQLSERVER in any case, is reached at
            // the bare address. Any other name gives a source such as host\SQLEXPRESS.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(instanceName) || string.Equals(instanceName, DefaultInstanceName, StringComparison.OrdinalIgnoreCase)
                    ? address
                    : address + "\\" + instanceName,
                ConnectTimeout = ConnectTimeoutSeconds,
                ApplicationName = "Core metadata"
            };

            // Only TestSqlConnection passes a database; ReadInstance passes null.
            if (!string.IsNullOrEmpty(initialDatabase))
            {
                builder.InitialCatalog = initialDatabase;
            }

            bool useWindowsAuthentication;
            var credentials = SelectCredentials(instanceName, metadataCredentials, out useWindowsAuthentication);
            if (useWindowsAuthentication || credentials == null || string.IsNullOrEmpty(credentials.UserName) || credentials.UserName.Contains("\\") || credentials.UserName.Contains("@"))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = credentials.UserName;
                // PasswordDecrypted is preferred, and the stored Password is used when it is null.
                builder.Password = credentials.PasswordDecrypted ?? credentials.Password;
            }

            return builder.ConnectionString;
        }

        private static BaseCredentials SelectCredentials(string instanceName, MetadataCredentials metadataCredentials, out bool useWindowsAuthentication)
        {
            useWindowsAuthentication = false;
            if (metadataCredentials == null)
            {
                return null;
            }

            // An empty name is looked up as MSSQLSERVER. Matching is case-insensitive, and the
            // first match wins.
            var name = string.IsNullOrEmpty(instanceName) ? DefaultInstanceName : instanceName;
            var instanceCredentials = metadataCredentials.SqlCredentials == null || metadataCredentials.SqlCredentials.InstancesCredentials == null
                ? null
                : metadataCredentials.SqlCredentials.InstancesCredentials.FirstOrDefault(c => string.Equals(c.InstanceName, name, StringComparison.OrdinalIgnoreCase));
            if (instanceCredentials != null)
            {
                // Only per-instance credentials can ask for Windows authentication; every other
                // path leaves the flag false.
                useWindowsAuthentication = instanceCredentials.UseWindowsAuthentication;
                return instanceCredentials;
            }

            // Falls back to DefaultCredentials, or, when that is null, to the MetadataCredentials
            // object itself, whose user name then decides the login mode.
            return metadataCredentials.DefaultCredentials ?? metadataCredentials;
        }

        private static SqlServerVersion ToSqlServerVersion(string productVersion)
        {
            Version version;
            // Version.TryParse needs two to four numeric parts, so text such as "13", or a
            // malformed value, gives Unknown.
            if (string.IsNullOrEmpty(productVersion) || !Version.TryParse(productVersion, out version))
            {
                return SqlServerVersion.Unknown;
            }

            switch (version.Major)
            {
                case 9:
                    return SqlServerVersion.Sql2005;
                case 10:
                    // Example: "10.50.4000.0" has major 10 and minor 50, which gives Sql2008R2,
                    // while "10.0.1600.22" gives Sql2008.
                    return version.Minor >= 50 ? SqlServerVersion.Sql2008R2 : SqlServerVersion.Sql2008;
                case 11:
                    return SqlServerVersion.Sql2012;
                case 12:
                    return SqlServerVersion.Sql2014;
                case 13:
                    return SqlServerVersion.Sql2016;
                default:
                    // Any major version above 13 maps to Sql2017, and any major below 9 maps to
                    // Unknown.
                    return version.Major > 13 ? SqlServerVersion.Sql2017 : SqlServerVersion.Unknown;
            }
        }
    }
}
