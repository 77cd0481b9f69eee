// Stand-in for the Windows boot configuration data (BCD) stores, which Windows reaches through its WMI BCD provider
// (BcdStore.CreateStore / OpenStore). That provider can't be had here: the stores live in this process's memory only,
// keyed by their file path (the system store under its own name); nothing is written to a disk and nothing boots from them.
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.WmiApi.BootConfiguration;

    public class BootConfigurationService : IBootConfigurationService
    {
        private const string SystemStoreName = "{system}";

        private static readonly Dictionary<string, BcdStore> _stores = new Dictionary<string, BcdStore>(StringComparer.OrdinalIgnoreCase);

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
                    store = new BcdStore(SystemStoreName);
                    _stores[SystemStoreName] = store;
                }

                return store;
            }
        }
    }
}
