/*
 * Supplies names for the MongoDB service, the default storage database and the internal
 * administrator and client users.
 */
namespace Replay.Core.Implementation.Storage
{
	public interface IMongoNamingSupply
	{
		string OwnedMongoDbServiceName { get; }

		string DefaultStorageDatabaseName { get; }

		string InternalDbAdministratorUserName { get; }

		string InternalDbClientUserName { get; }
	}
}
