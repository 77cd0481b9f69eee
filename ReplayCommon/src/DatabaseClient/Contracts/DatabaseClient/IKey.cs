namespace DatabaseClient.Contracts.DatabaseClient
{
    using System.Collections.Generic;

    /// <summary>
    /// The key of a record in a database client: the names of its key columns with their values.
    /// </summary>
    public interface IKey
    {
        IEnumerable<KeyValuePair<string, object>> Fields { get; }
    }
}
