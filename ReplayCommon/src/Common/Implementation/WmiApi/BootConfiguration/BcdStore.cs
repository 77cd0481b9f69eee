// Part of the stand-in for the Windows BCD stores (see BootConfigurationService): a store kept in memory.
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.WmiApi.BootConfiguration;

    /// <summary>
    /// A store of boot configuration objects held in memory, keyed by object id.
    /// </summary>
    public class BcdStore : IBcdStore
    {
        /// <summary>
        /// Ids compare case-insensitively, so '{ABC}' and '{abc}' name one object.
        /// </summary>
        private readonly Dictionary<string, BcdObject> _objects = new Dictionary<string, BcdObject>(StringComparer.OrdinalIgnoreCase);

        public BcdStore(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }

        public IBcdObject CreateObject(BcdObjectType objectType, string objectId)
        {
            // A null id gets a new GUID in the braced 'B' format.
            var id = objectId ?? Guid.NewGuid().ToString("B");
            lock (_objects)
            {
                // The check and the add run under one lock, so two creators of one id can't both
                // succeed; the second throws.
                if (_objects.ContainsKey(id))
                {
                    throw new InvalidOperationException(string.Format("The object {0} already exists in the boot configuration store '{1}'", id, FilePath));
                }

                var bcdObject = new BcdObject(id, objectType);
                _objects.Add(id, bcdObject);
                return bcdObject;
            }
        }

        public IBcdObject OpenObject(string objectId)
        {
            lock (_objects)
            {
                BcdObject bcdObject;
                // A null id is reported as not found rather than reaching the dictionary, which
                // would throw on null.
                if (objectId == null || !_objects.TryGetValue(objectId, out bcdObject))
                {
                    throw new KeyNotFoundException(string.Format("The object {0} is not in the boot configuration store '{1}'", objectId, FilePath));
                }

                return bcdObject;
            }
        }
    }
}
