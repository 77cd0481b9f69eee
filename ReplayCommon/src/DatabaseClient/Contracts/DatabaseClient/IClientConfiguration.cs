namespace DatabaseClient.Contracts.DatabaseClient
{
    /// <summary>
    /// Where a database client keeps its database.
    /// </summary>
    public interface IClientConfiguration
    {
        /// <summary>The folder of the database.</summary>
        string DatabasePath { get; set; }
    }
}
