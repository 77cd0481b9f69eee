using System;
using System.IO;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Storage;
using Replay.Core.Implementation.Storage.UserManagement;
using Stubs.MongoDb;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The started Core with its database: the MongoDB stand-in on a free port of this machine, the Core's service port
    /// pointed at it, the Core's accounts made there, the storage connected.
    /// </summary>
    internal static class StartedCoreWithDatabase
    {
        public static void Run(Action test)
        {
            Run(folder => test());
        }

        /// <summary>As Run, handing the test the stand-in's folder.</summary>
        public static void Run(Action<string> test)
        {
            var folder = Path.Combine(Path.GetTempPath(), "p2-mongo-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var server = new MongoServer(0, folder))
                {
                    StartedCore.Run(() =>
                    {
                        var controller = (MongoServiceController)Container.Current.Resolve<IMongoServiceController>();
                        var service = controller.ReadConfiguration();
                        service.LocalPort = server.Port;
                        controller.WriteConfiguration(service);

                        ((MongoUserAccountsManager)Container.Current.Resolve<IMongoUserAccountsManager>()).EnsureAccounts();

                        var storage = (MongoDatabaseStorageService)Container.Current.Resolve<IMongoDatabaseStorageService>();
                        storage.WriteConfiguration(storage.GetDefaultConfiguration());
                        test(folder);
                    });
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Waits up to ten seconds for what the Core writes without waiting for it.</summary>
        public static void Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
