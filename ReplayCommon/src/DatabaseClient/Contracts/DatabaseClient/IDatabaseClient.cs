namespace DatabaseClient.Contracts.DatabaseClient
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq.Expressions;
    using global::DatabaseClient.Contracts.SelectionProvider;

    /// <summary>
    /// A local table of records of T, kept by key.
    /// </summary>
    public interface IDatabaseClient<T> : IDisposable
        where T : class
    {
        /// <summary>Where the database is kept.</summary>
        IClientConfiguration Configuration { get; }

        /// <summary>The configuration the client was created with (the same as <see cref="Configuration"/>).</summary>
        IClientConfiguration ReadConfiguration();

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

        /// <summary>The records whose field compares with the value as <paramref name="comparison"/> says; more conditions may follow.</summary>
        ISelectionProvider<T> Where(Expression<Func<T, object>> field, Is comparison, object value);

        /// <summary>The connection to the database (for its connection string).</summary>
        IDbConnection GetUnderlyingConnection();
    }
}
