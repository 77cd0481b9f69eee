using System;
using System.Security.Cryptography;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Storage;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Storage.UserManagement
{
    /// <summary>
    /// Keeps the accounts of the Core's own MongoDB service: an administrator and the internal client the
    /// Core connects with, each with a random password made the first time and kept in the configuration,
    /// and one client account that external tools may be given.
    /// </summary>
    public class MongoUserAccountsManager : ConfigurableService<MongoCredentialsConfiguration>, IMongoUserAccountsManager
    {
        public const string ServiceConfigurationName = "MongoUserAccounts";

        private const int PasswordLength = 24;
        private const string PasswordCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IMongoNamingSupply _mongoNamingSupply;
        private readonly IMongoServiceController _mongoServiceController;

        public MongoUserAccountsManager(IConfigurationService configurationService, IMongoNamingSupply mongoNamingSupply, IMongoServiceController mongoServiceController)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _mongoNamingSupply = mongoNamingSupply;
            _mongoServiceController = mongoServiceController;
        }

        /// <summary>
        /// Sets up the accounts on the Core's own service as it starts; while that service can't be reached, the storage
        /// only logs that it can't connect and tries again on its timer.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            try
            {
                EnsureAccounts();
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "The accounts of the database service could not be set up");
            }
        }

        public MongoCredentialsConfiguration ReadCredentialsConfiguration()
        {
            return ReadConfiguration();
        }

        /// <summary>
        /// Makes the administrator and the internal client on the Core's own service with the passwords this
        /// configuration keeps (they are made here the first time, so only the Core knows them). The administrator is
        /// made through an unauthenticated connection, which a new service allows from this machine while it has no users.
        /// </summary>
        public void EnsureAccounts()
        {
            var configuration = ReadConfiguration();
            var port = _mongoServiceController.ReadConfiguration().LocalPort;
            NetworkHelper.CheckHostAddress(DatabaseServerConnectionSettings.DefaultHostName, port);

            var administrator = configuration.AdministratorCredentials;
            if (!new MongoShell(administrator, port).TryPingMongo())
            {
                new MongoAdminShell(port).CreateOrUpdateUser(administrator, new[] { new MongoUserRole { Name = "root", Database = administrator.Database } });
                _logger.Info("Database administrator {0} created", administrator.UserName);
            }

            var client = configuration.InternalClientCredentials;
            new MongoAdminShell(administrator, port).CreateOrUpdateUser(client, new[]
            {
                new MongoUserRole { Name = "readWrite", Database = client.Database },
                new MongoUserRole { Name = "dbAdmin", Database = client.Database }
            });
        }

        /// <summary>
        /// Creates the account (or sets its password) with read and write rights on the storage database,
        /// then keeps it as the external client's credentials.
        /// </summary>
        public void IntroduceExternalDbClient(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException("password");
            }

            var configuration = ReadConfiguration();
            var credentials = new MongoCredentials
            {
                UserName = userName,
                Password = password,
                Database = _mongoNamingSupply.DefaultStorageDatabaseName
            };

            var adminShell = new MongoAdminShell(configuration.AdministratorCredentials, _mongoServiceController.ReadConfiguration().LocalPort);
            adminShell.CreateOrUpdateUser(credentials, new[] { new MongoUserRole { Name = "readWrite", Database = credentials.Database } });
            _logger.Info("External database client {0} introduced", userName);

            configuration.ExternalClientCredentials = credentials;
            WriteConfiguration(configuration);
        }

        protected override MongoCredentialsConfiguration CreateDefaultConfiguration()
        {
            return new MongoCredentialsConfiguration
            {
                AdministratorCredentials = new MongoCredentials
                {
                    UserName = _mongoNamingSupply.InternalDbAdministratorUserName,
                    Password = CreatePassword(),
                    Database = MongoAdminShell.AdminDatabaseName
                },
                InternalClientCredentials = new MongoCredentials
                {
                    UserName = _mongoNamingSupply.InternalDbClientUserName,
                    Password = CreatePassword(),
                    Database = _mongoNamingSupply.DefaultStorageDatabaseName
                }
            };
        }

        private static string CreatePassword()
        {
            var bytes = new byte[PasswordLength];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var characters = new char[PasswordLength];
            for (var i = 0; i < PasswordLength; i++)
            {
                characters[i] = PasswordCharacters[bytes[i] % PasswordCharacters.Length];
            }

            return new string(characters);
        }
    }
}
