/*
 * Runs MongoDB commands synchronously over one MongoClient, built from the connection settings at
 * construction. Both ExecuteAgainst overloads pick a database by name and block on RunCommandAsync
 * through Result, so failures arrive as AggregateException, which PingMongo depends on. PingMongo
 * retries once on connection or IO errors, and TryPingMongo turns any failure into false. Role
 * checks read usersInfo for the user and compare its role list with the expected roles.
 */
using System;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Storage.UserManagement;

namespace Replay.Core.Implementation.Storage
{
    public class MongoShell
    {
        private readonly DatabaseServerConnectionSettings _connectionSettings;
        /// <summary>
        /// Created once per shell, so every command this shell runs shares the client's connection
        /// pool.
        /// </summary>
        private readonly MongoClient _mongoClient;

        /// <summary>
        /// The credentials' database becomes DatabaseName and no AuthenticationDatabaseName is set,
        /// so authentication also uses that database.
        /// </summary>
        public MongoShell(MongoCredentials credentials, Int32 port)
            : this(
                new DatabaseServerConnectionSettings
                {
                    DatabaseName = credentials.Database,
                    UserName = credentials.UserName,
                    Password = credentials.Password,
                    Port = port
                })
        {
        }

        public MongoShell(DatabaseServerConnectionSettings connectionSettings)
        {
            _connectionSettings = connectionSettings;
            _mongoClient = new MongoClient(MongoServiceHelper.ComposeConnectionString(_connectionSettings));
        }

        protected DatabaseServerConnectionSettings ConnectionSettings
        {
            get { return _connectionSettings; }
        }

        public void PingMongo(CancellationToken cancellationToken)
        {
            var command = new BsonDocument { { "ping", 1 } };
            //sometimes first connection throws IOException, although it should be reusing pool connections afterwards
            try
            {
                ExecuteAgainst(command, _connectionSettings.DatabaseName, cancellationToken);
            }
            catch (AggregateException ex)
            {
                // Retries only once. A second failure, or any other inner exception on the first
                // try, propagates as AggregateException.
                if (ex.InnerExceptions.Any(x => x is MongoConnectionException || x is System.IO.IOException))
                {
                    ExecuteAgainst(command, _connectionSettings.DatabaseName, cancellationToken);
                }
                else
                {
                    throw;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's a try method")]
        public Boolean TryPingMongo()
        {
            try
            {
                PingMongo(CancellationToken.None);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Boolean CheckRolesGranted(IEnumerable<MongoUserRole> roles)
        {
            // Both values come only from a shell built with credentials; port-only settings reach
            // the throw below.
            if (String.IsNullOrEmpty(ConnectionSettings.UserName) || String.IsNullOrEmpty(ConnectionSettings.DatabaseName))
            {
                throw new InvalidOperationException("Cannot check authenticated user if no authentication had ben performed");
            }

            // The user is defined in the database the connection authenticates against.
            var userDatabaseName = string.IsNullOrEmpty(ConnectionSettings.AuthenticationDatabaseName)
                ? ConnectionSettings.DatabaseName
                : ConnectionSettings.AuthenticationDatabaseName;

            var userInfo = GetUserInfo(ConnectionSettings.UserName, userDatabaseName);
            return CheckRolesGranted(userInfo, roles);
        }

        protected BsonValue GetUserInfo(String userName, String databaseName)
        {
            var command = new BsonDocument { { "usersInfo", userName }, { "showPrivileges", true } };
            var result = ExecuteAgainst(command, databaseName);

            // usersInfo returns a users array. SingleOrDefault gives null when the user is absent
            // and throws if more than one entry comes back.
            return result["users"].AsBsonArray.SingleOrDefault();
        }

        protected static Boolean CheckRolesGranted(BsonValue userInfo, IEnumerable<MongoUserRole> expectedRoles)
        {
            // Copies each granted role's role and db fields into a MongoUserRole; userInfo must
            // not be null here.
            var existingRoles =
                userInfo["roles"].AsBsonArray.Select(
                    x =>
                    new MongoUserRole
                    {
                        Name = x["role"].ToString(),
                        Database = x["db"].ToString()
                    }).ToList();

            // Every expected role must equal some granted role through MongoUserRole.Equals. Extra
            // granted roles are ignored, and an empty expected list gives true.
            return expectedRoles.All(role => existingRoles.Any(x => x.Equals(role)));
        }

        protected BsonDocument ExecuteAgainst(Command<BsonDocument> command, String databaseName, CancellationToken cancellationToken)
        {
            var database = _mongoClient.GetDatabase(databaseName);
            // Blocking on Result wraps server and connection errors in AggregateException.
            return database.RunCommandAsync(command, cancellationToken: cancellationToken).Result;
        }

        protected BsonDocument ExecuteAgainst(Command<BsonDocument> command, String databaseName)
        {
            var database = _mongoClient.GetDatabase(databaseName);
            return database.RunCommandAsync(command).Result;
        }
    }
}
