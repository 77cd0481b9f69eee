/*
 * Reads the MongoDB credentials configuration and registers an external database client from a
 * user name and password.
 */
using Replay.Core.Contracts.Storage;

namespace Replay.Core.Implementation.Storage.UserManagement
{
	public interface IMongoUserAccountsManager
	{
		MongoCredentialsConfiguration ReadCredentialsConfiguration();

		void IntroduceExternalDbClient(string userName, string password);
	}
}
