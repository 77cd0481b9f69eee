using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A queue of fixed-size items in a storage. The storage starts with a versioned header that
    /// holds the byte positions of the first item (Head) and of the end of the last one (Tail); items
    /// follow one after another. A storage of an older layout is converted when the queue opens it,
    /// by the IPersistQueueConverter found for each older version. Changes to the header become
    /// durable on Commit.
    /// </summary>
    public class PersistentQueue<T> : IPersistentQueue<T>
        where T : struct
    {
        private static readonly int ItemSize = Marshal.SizeOf(typeof(T));
        private static readonly int HeaderSize = Marshal.SizeOf(typeof(PersistentQueueHeaderWithVersion));

        private readonly object _lock = new object();
        private PersistentQueueHeaderWithVersion _header;

        public PersistentQueue(IPersistentQueueStorage storage, Version version)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            Storage = storage;
            Version = version;
            _header = OpenHeader(storage, version);
        }

        public Version Version { get; private set; }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return (_header.Tail - _header.Head) / ItemSize;
                }
            }
        }

        protected IPersistentQueueStorage Storage { get; private set; }

        /// <summary>
        /// Byte position of the first item.
        /// </summary>
        protected int Head
        {
            get { return _header.Head; }
        }

        protected bool Disposed { get; private set; }

        public virtual void Enqueue(T item)
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                Storage.WriteItem(item, _header.Tail);
                _header.Tail += ItemSize;
            }
        }

        public virtual T Dequeue()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                ThrowIfEmpty();
                var item = Storage.ReadItem<T>(_header.Head);
                _header.Head += ItemSize;
                if (_header.Head == _header.Tail)
                {
                    // An emptied queue starts over at the beginning, so the storage does not grow.
                    _header.Head = HeaderSize;
                    _header.Tail = HeaderSize;
                }

                return item;
            }
        }

        public virtual T Peek()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                ThrowIfEmpty();
                return Storage.ReadItem<T>(_header.Head);
            }
        }

        public virtual bool TryPeek(out T result)
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                if (_header.Head >= _header.Tail)
                {
                    result = default(T);
                    return false;
                }

                result = Storage.ReadItem<T>(_header.Head);
                return true;
            }
        }

        /// <summary>
        /// Writes the header and makes everything written durable.
        /// </summary>
        public void Commit()
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                Storage.WriteHeader(_header);
                Storage.Flush();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                if (Disposed)
                {
                    return;
                }

                Disposed = true;
                if (disposing)
                {
                    Storage.WriteHeader(_header);
                    Storage.Flush();
                    Storage.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the header, converting an older layout step by step; an empty or unreadable storage
        /// becomes an empty queue of the given version.
        /// </summary>
        private static PersistentQueueHeaderWithVersion OpenHeader(IPersistentQueueStorage storage, Version version)
        {
            if (storage.Size < HeaderSize)
            {
                return CreateEmpty(storage, version);
            }

            var header = storage.ReadHeader<PersistentQueueHeaderWithVersion>();
            var storedVersion = IsValidVersion(header, version) ? header.Version : new Version(1, 0);
            while (storedVersion < version)
            {
                var converter = FindConverter(storedVersion);
                if (converter == null)
                {
                    return CreateEmpty(storage, version);
                }

                converter.Convert(storage);
                header = storage.ReadHeader<PersistentQueueHeaderWithVersion>();
                if (!IsValidVersion(header, version) || header.Version <= storedVersion)
                {
                    return CreateEmpty(storage, version);
                }

                storedVersion = header.Version;
            }

            if (header.Head < HeaderSize || header.Tail < header.Head || header.Tail > storage.Size || (header.Tail - header.Head) % ItemSize != 0)
            {
                return CreateEmpty(storage, version);
            }

            return header;
        }

        /// <summary>
        /// A first-version file has no version: its shorter header is followed by the first item, whose bytes
        /// land where a later header keeps its version, so only a known version after a full header counts.
        /// </summary>
        private static bool IsValidVersion(PersistentQueueHeaderWithVersion header, Version version)
        {
            return header.Head >= HeaderSize && header.Major > 1 && header.Minor >= 0 && header.Version <= version;
        }

        private static PersistentQueueHeaderWithVersion CreateEmpty(IPersistentQueueStorage storage, Version version)
        {
            var header = new PersistentQueueHeaderWithVersion(version);
            storage.WriteHeader(header);
            storage.Flush();
            return header;
        }

        private static IPersistQueueConverter FindConverter(Version sourceVersion)
        {
            var converterType = typeof(IPersistQueueConverter);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(x => x != null).ToArray();
                }

                foreach (var type in types.Where(x => converterType.IsAssignableFrom(x) && !x.IsAbstract && !x.IsInterface && x.GetConstructor(Type.EmptyTypes) != null))
                {
                    var converter = (IPersistQueueConverter)Activator.CreateInstance(type);
                    if (converter.SourceVersion == sourceVersion)
                    {
                        return converter;
                    }
                }
            }

            return null;
        }

        private void ThrowIfDisposed()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        private void ThrowIfEmpty()
        {
            if (_header.Head >= _header.Tail)
            {
                throw new InvalidOperationException("The queue is empty");
            }
        }
    }
}
