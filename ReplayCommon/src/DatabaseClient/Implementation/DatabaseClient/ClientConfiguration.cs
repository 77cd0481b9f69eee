namespace DatabaseClient.Implementation.DatabaseClient
{
    using global::DatabaseClient.Contracts.DatabaseClient;

    /// <summary>
    /// The folder of a database client's database.
    /// </summary>
    public class ClientConfiguration : IClientConfiguration
    {
        public string DatabasePath { get; set; }
    }
}
