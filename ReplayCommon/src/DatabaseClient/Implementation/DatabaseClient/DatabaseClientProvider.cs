namespace DatabaseClient.Implementation.DatabaseClient
{
    using System;
    using System.IO;
    using global::DatabaseClient.Contracts.DatabaseClient;
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    /// Creates SQLite database clients. The folder of the databases is the setting
    /// <see cref="DatabasePathSettingName"/> of the configuration namespace given, else a folder
    /// "DatabaseClients" in the user's local application data; an adjuster may change it per client.
    /// </summary>
    public class DatabaseClientProvider : IDatabaseClientProvider
    {
        public const string DatabasePathSettingName = "DatabaseClientPath";

        public IDatabaseClient<T> GetClient<T>(IConfigurationService configurationService) where T : class
        {
            return GetClient<T>(configurationService, null, null);
        }

        public IDatabaseClient<T> GetClient<T>(IConfigurationService configurationService, IConfigurationAdjuster configurationAdjuster, string name = null) where T : class
        {
            IClientConfiguration configuration = ReadConfiguration(configurationService);
            if (configurationAdjuster != null)
            {
                configuration = configurationAdjuster.AdjustConfiguration(configuration);
            }

            // A name is shared by the clients of several record types (full and light headers of a metadata cache): each keeps its own table.
            return new SqliteDatabaseClient<T>(configuration, string.IsNullOrEmpty(name) ? typeof(T).Name : name + "_" + typeof(T).Name);
        }

        private static IClientConfiguration ReadConfiguration(IConfigurationService configurationService)
        {
            string path = null;
            if (configurationService != null)
            {
                configurationService.TryReadSingleSetting(DatabasePathSettingName, out path);
            }

            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Replay", "DatabaseClients");
            }

            return new ClientConfiguration { DatabasePath = path };
        }
    }
}
