namespace Replay.Core.Implementation.ApplicationSupport
{
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Sql;

    /// <summary>
    /// Reads SQL Server metadata inside an agentless virtual machine, through a connection to its
    /// guest, and tests connections to its instances.
    /// </summary>
    public interface IRemoteSqlMetadataService
    {
        /// <summary>
        /// Starts reading the SQL Server metadata of the guest.
        /// </summary>
        /// <param name="hostName">The guest's host name or address.</param>
        /// <param name="metadataCredentials">The guest credentials.</param>
        /// <param name="instanceName">The instance to read, or null for all of them.</param>
        Task<SqlMetadata> GetSqlMetadataAsync(string hostName, MetadataCredentials metadataCredentials, string instanceName);

        /// <summary>
        /// Tests a connection to a SQL Server instance of the guest.
        /// </summary>
        /// <param name="address">The guest's address.</param>
        /// <param name="instanceName">The instance name; empty for the default instance.</param>
        /// <param name="metadataCredentials">The guest credentials.</param>
        /// <param name="initialDatabase">The database to connect to, or null for the default one.</param>
        void TestSqlConnection(string address, string instanceName, MetadataCredentials metadataCredentials, string initialDatabase);
    }
}
