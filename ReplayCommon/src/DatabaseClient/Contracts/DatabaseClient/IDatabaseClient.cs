namespace DatabaseClient.Contracts.DatabaseClient
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A local table of records of T, kept by key.
    /// </summary>
    public interface IDatabaseClient<T> : IDisposable
        where T : class
    {
        /// <summary>Where the database is kept.</summary>
        IClientConfiguration Configuration { get; }

        void OpenConnection();

        /// <summary>The record with the key, or null.</summary>
        T SelectByKey(IKey key);

        T[] SelectAll();

        int Count();

        void Insert(T record);

        void InsertRange(IEnumerable<T> records);

        void Update(T record);

        void Remove(T record);

        void RemoveRange(T[] records);

        void RemoveAll();
    }
}
