/*
 * Builds a MongoUrl from connection settings: host and port, pool sizes, credentials, and a single
 * timeout used for both connecting and socket operations. The URL names the authentication
 * database when one is set, and otherwise the data database, so the credentials are checked
 * against the database where the user is defined.
 */
using MongoDB.Driver;
using Replay.Core.Contracts.Storage;

namespace Replay.Core.Implementation.Storage
{
    public static class MongoServiceHelper
    {
        public static MongoUrl ComposeConnectionString(DatabaseServerConnectionSettings connectionSettings, System.TimeSpan connectionTimeout)
        {
            // For example, DatabaseName "x" with an empty AuthenticationDatabaseName gives a URL
            // naming "x". Setting AuthenticationDatabaseName to "admin" makes it name "admin"
            // instead.
            var builder = new MongoUrlBuilder
            {
                DatabaseName = string.IsNullOrEmpty(connectionSettings.AuthenticationDatabaseName) ? connectionSettings.DatabaseName : connectionSettings.AuthenticationDatabaseName,
                Server = new MongoServerAddress(connectionSettings.HostName, connectionSettings.Port),
                ConnectTimeout = connectionTimeout,
                SocketTimeout = connectionTimeout,
                MinConnectionPoolSize = connectionSettings.MinConnectionPoolSize,
                MaxConnectionPoolSize = connectionSettings.MaxConnectionPoolSize,
                Username = connectionSettings.UserName,
                Password = connectionSettings.Password,
            };
            return builder.ToMongoUrl();
        }

        public static MongoUrl ComposeConnectionString(DatabaseServerConnectionSettings connectionSettings)
        {
            // Uses DatabaseStorageConfiguration.DefaultConnectionTimeout as both the connect and
            // the socket timeout.
            return ComposeConnectionString(connectionSettings, DatabaseStorageConfiguration.DefaultConnectionTimeout);
        }
    }
}
