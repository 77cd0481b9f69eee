using System;
using MongoDB.Driver;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// Runs operations on the collection that holds records of a type.
    /// </summary>
    public interface IMongoDatabaseStorageService
    {
        void WithRecords<T>(Action<IMongoCollection<T>> operation);

        TResult WithRecords<T, TResult>(Func<IMongoCollection<T>, TResult> operation);
    }
}
