/*
 * Adds administrative MongoDB commands to the base shell: dropping a database, creating, updating,
 * checking and dropping users, changing passwords and rotating logs. Each operation builds a BSON
 * command document and runs it against the named database through the inherited ExecuteAgainst.
 * User changes first query usersInfo. That lookup decides between createUser and updateUser, or
 * skips dropping a user that does not exist. Create, update and drop commands carry a majority
 * write concern.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using Replay.Logging;
using Replay.Core.Contracts.Storage;

namespace Replay.Core.Implementation.Storage
{
    using UserManagement;

    public class MongoAdminShell : MongoShell
    {
        public const string AdminDatabaseName = "admin";

        /// <summary>
        /// A majority write concern with a wtimeout of 5000 seconds, converted to BSON once. The
        /// createUser, updateUser and dropUser commands share it; ChangeUserPassword sends no write
        /// concern.
        /// </summary>
        private static readonly BsonDocument DefaultWriteConcern =
            WriteConcern.WMajority.With(wTimeout: TimeSpan.FromSeconds(5000)).ToBsonDocument();

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Sets only the port in the connection settings, so this shell connects without a user
        /// name.
        /// </summary>
        public MongoAdminShell(Int32 port)
            : base(new DatabaseServerConnectionSettings { Port = port })
        {
        }

        public MongoAdminShell(MongoCredentials credentials, Int32 port)
            : base(credentials, port)
        {
        }

        protected MongoAdminShell(DatabaseServerConnectionSettings connectionSettings)
            : base(connectionSettings)
        {
        }

        public void DropDatabase(String databaseName)
        {
            // Sent to the database that is being dropped, because dropDatabase acts on the
            // database that receives it.
            ExecuteAgainst(
                new BsonDocumentCommand<BsonDocument>(
                    new BsonDocument { { "dropDatabase", 1 } }),
                databaseName);
        }

        public void CreateOrUpdateUser(MongoCredentials credentials, IEnumerable<MongoUserRole> roles)
        {
            var bsonRoles = ConvertToBson(roles);

            CreateOrUpdateUser(credentials.UserName, credentials.Password, credentials.Database, bsonRoles);
        }

        public Boolean CheckUserExists(String userName, String databaseName)
        {
            // GetUserInfo yields null when usersInfo lists no matching user, which makes this
            // false.
            return GetUserInfo(userName, databaseName) != null;
        }

        public Boolean CheckRolesGranted(String userName, String databaseName, IEnumerable<MongoUserRole> expectedRoles)
        {
            var userInfo = GetUserInfo(userName, databaseName);
            // Expects the user to exist, because the base check reads the roles array from
            // userInfo directly.
            return CheckRolesGranted(userInfo, expectedRoles);
        }

        public void DropUser(String userName, String databaseName)
        {
            // Checking first turns a drop of a missing user into a logged return, so dropUser is
            // never sent for it.
            if (!CheckUserExists(userName, databaseName))
            {
                _logger.Debug("User '{0}' in database '{1}' does not exist, nothing to drop", userName, databaseName);
                return;
            }

            var command = new BsonDocument
                          {
                              { "dropUser", userName },
                              { "writeConcern", DefaultWriteConcern }
                          };

            ExecuteAgainst(command, databaseName);

            _logger.Debug("Removed user '{0}' from database '{1}'", userName, databaseName);
        }

        public void ChangeUserPassword(String userName, String password, String databaseName)
        {
            // Sends only the new password, with no roles or write concern, so the user's roles
            // stay as they are.
            var command = new BsonDocument
                          {
                              { "updateUser", userName },
                              { "pwd", password },
                          };
            ExecuteAgainst(command, databaseName);
        }

        public void RotateLogFiles(CancellationToken cancellationToken)
        {
            // Always sent to the admin database, where logRotate is issued.
            var command = new BsonDocument{ { "logRotate", "1" } };
            ExecuteAgainst(command, AdminDatabaseName, cancellationToken);
        }

        private static BsonArray ConvertToBson(IEnumerable<MongoUserRole> userRoles)
        {
            // Each role becomes a {role, db} document, the form that createUser and updateUser
            // take for roles.
            return new BsonArray(
                userRoles.Select(
                    x =>
                    new BsonDocument
                    {
                        { "role", x.Name },
                        { "db", x.Database }
                    }));
        }

        private void CreateOrUpdateUser(String userName, String password, String databaseName, BsonArray roles)
        {
            // The usersInfo lookup picks the command name. An existing user gets updateUser, which
            // replaces its password and roles; otherwise createUser adds the user.
            var isUserAlreadyCreated = CheckUserExists(userName, databaseName);
            var command = new BsonDocument
                          {
                              { isUserAlreadyCreated ? "updateUser" : "createUser", userName },
                              { "pwd", password },
                              { "roles", roles },
                              { "writeConcern", DefaultWriteConcern },
                          };

            ExecuteAgainst(command, databaseName, CancellationToken.None);
            _logger.Debug(
                "{0} user '{1}' in database {2}",
                isUserAlreadyCreated ? "Updated" : "Added",
                userName,
                databaseName);
        }
    }
}
