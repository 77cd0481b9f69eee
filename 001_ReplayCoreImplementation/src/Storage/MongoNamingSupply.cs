namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// The fixed names of the Core's own MongoDB service, its storage database and the internal accounts in it.
    /// </summary>
    public class MongoNamingSupply : IMongoNamingSupply
    {
        public const string ServiceName = "CoreMongoDb";
        public const string StorageDatabaseName = "CoreStorage";
        public const string AdministratorUserName = "CoreDbAdministrator";
        public const string ClientUserName = "CoreDbClient";

        public string OwnedMongoDbServiceName
        {
            get { return ServiceName; }
        }

        public string DefaultStorageDatabaseName
        {
            get { return StorageDatabaseName; }
        }

        public string InternalDbAdministratorUserName
        {
            get { return AdministratorUserName; }
        }

        public string InternalDbClientUserName
        {
            get { return ClientUserName; }
        }
    }
}
