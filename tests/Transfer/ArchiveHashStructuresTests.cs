/*
 * Checks that a disk-based LRU dictionary of fixed-layout blocks returns an added value by its key
 * and stops containing a key once it is removed. Before the dictionary is built, the test installs
 * a container with four factory registrations as Container.Current. A finally block restores the
 * previous container, so a failing assertion does not leave it in place for later tests.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.Ioc;
using Replay.Core.Implementation.Backup.DiskHash.Factories;
using Replay.Core.Implementation.Backup;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class ArchiveHashStructuresTests
    {
        /// <summary>
        /// Sequential layout with Pack = 1 fixes the field order with no padding, so a block is
        /// exactly its one 8-byte long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public sealed class Block
        {
            public long Value;
        }

        [Fact]
        public void DiskBasedLruDictionaryFindsWhatWasAddedAndForgetsWhatWasRemoved()
        {
            var previous = Container.Current;
            var container = new Container();
            container.RegisterType(typeof(IArchiveHashFactory), typeof(ArchiveHashFactory));
            container.RegisterType(typeof(IHashIndexFactory<>), typeof(HashIndexFactory<>));
            container.RegisterType(typeof(IDataWriterFactory<,>), typeof(DataWriterFactory<,>));
            container.RegisterType(typeof(ICircularBufferFactory), typeof(CircularBufferFactory));
            Container.Current = container;
            try
            {
            using (var dictionary = new DiskBasedLruDictionary<Block>(4))
            {
                dictionary.Add(1, new Block { Value = 11 });
                dictionary.Add(2, new Block { Value = 22 });

                Block value;
                Assert.True(dictionary.TryGetValue(1, out value));
                Assert.Equal(11, value.Value);

                // After key 1 is removed, key 2, which was added alongside it, must still be
                // found, so removal affects only its own key.
                dictionary.Remove(1);
                Assert.False(dictionary.Contains(1));
                Assert.True(dictionary.Contains(2));
            }
            }
            finally
            {
                Container.Current = previous;
            }
        }
    }
}
