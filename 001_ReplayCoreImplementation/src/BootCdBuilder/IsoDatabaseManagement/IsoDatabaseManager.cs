/*
 * Keeps the list of built boot CD images by reading the whole database through the serializer,
 * changing it and writing it all back. Every read-change-write runs under one lock of this
 * instance, so two calls on it can't both read the old list and have one overwrite the other.
 * Calls through another instance or writer are not covered.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement
{
    /// <summary>
    /// Records the boot CD images built (one entry per ISO, with a new id) in the ISO database.
    /// </summary>
    public class IsoDatabaseManager : IIsoDatabaseManager
    {
        private readonly object _sync = new object();

        private readonly IIsoDatabaseSerializer _serializer;

        public IsoDatabaseManager(IIsoDatabaseSerializer serializer)
        {
            _serializer = serializer;
        }

        public Guid AddNewIsoEntry(string isoFile, string logFile, WindowsPeType windowsPeType)
        {
            // The id is made before the lock, so the work under the lock is only the read, add and
            // write.
            var entry = new IsoEntry { Id = Guid.NewGuid(), IsoFile = isoFile, LogFile = logFile, WindowsPeType = windowsPeType };
            lock (_sync)
            {
                var isoDatabase = _serializer.ReadIsoDatabase();
                isoDatabase.Entries.Add(entry);
                _serializer.WriteIsoDatabase(isoDatabase);
            }

            return entry.Id;
        }

        /// <summary>
        /// Removes the entry; an unknown id changes nothing.
        /// </summary>
        public void DeleteIsoEntry(Guid id)
        {
            lock (_sync)
            {
                var isoDatabase = _serializer.ReadIsoDatabase();
                var entry = isoDatabase.Entries.FirstOrDefault(e => e.Id == id);
                if (entry != null)
                {
                    isoDatabase.Entries.Remove(entry);
                    _serializer.WriteIsoDatabase(isoDatabase);
                }
            }
        }

        public IsoEntriesCollection GetAllIsoEntries()
        {
            lock (_sync)
            {
                // The entries are copied into a new list and collection, so the caller gets its
                // own collection, not the one read from the serializer.
                return new IsoEntriesCollection(_serializer.ReadIsoDatabase().Entries.ToList());
            }
        }
    }
}
