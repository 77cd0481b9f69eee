// Stand-in for the Windows boot configuration data (BCD) stores, which Windows reaches through its WMI BCD provider
// (BcdStore.CreateStore / OpenStore). That provider can't be had here: the stores live in this service's memory only,
// keyed by their file path (the system store under its own name, holding the boot manager); nothing is written to a disk and nothing boots from them.
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.WmiApi.BootConfiguration;

    public class BootConfigurationService : IBootConfigurationService
    {
        private const string SystemStoreName = "{system}";

        private const string BootManagerId = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";

        private readonly Dictionary<string, BcdStore> _stores = new Dictionary<string, BcdStore>(StringComparer.OrdinalIgnoreCase);

        public IBcdStore CreateStore(string storeFilePath, bool overwrite)
        {
            if (string.IsNullOrEmpty(storeFilePath))
            {
                throw new ArgumentNullException("storeFilePath");
            }

            lock (_stores)
            {
                if (_stores.ContainsKey(storeFilePath) && !overwrite)
                {
                    throw new InvalidOperationException(string.Format("The boot configuration store '{0}' already exists", storeFilePath));
                }

                var store = new BcdStore(storeFilePath);
                _stores[storeFilePath] = store;
                return store;
            }
        }

        public IBcdStore OpenSystemStore()
        {
            lock (_stores)
            {
                BcdStore store;
                if (!_stores.TryGetValue(SystemStoreName, out store))
                {
                    // As every system store, it holds the Windows boot manager.
                    store = new BcdStore(SystemStoreName);
                    store.CreateObject(BcdObjectType.BootManager, BootManagerId);
                    _stores[SystemStoreName] = store;
                }

                return store;
            }
        }
    }
}
