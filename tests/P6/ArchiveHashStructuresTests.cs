using System;
using System.IO;
using Replay.Core.Implementation.Backup;
using Xunit;

namespace Replay.Core.Tests.P6
{
    public class ArchiveHashStructuresTests
    {
        [Fact]
        public void DiskBasedLruDictionaryFindsWhatWasAddedAndForgetsWhatWasRemoved()
        {
            using (var dictionary = new DiskBasedLruDictionary<string>(4))
            {
                dictionary.Add(1, "one");
                dictionary.Add(2, "two");

                string value;
                Assert.True(dictionary.TryGetValue(1, out value));
                Assert.Equal("one", value);

                dictionary.Remove(1);
                Assert.False(dictionary.Contains(1));
                Assert.True(dictionary.Contains(2));
            }
        }

        [Fact]
        public void CircularBufferStartsOverAtTheBeginningWhenItIsFull()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                using (var buffer = new CircularBuffer(path, 8))
                {
                    buffer.Write(new byte[] { 1, 2, 3, 4 }, 4);
                    buffer.Write(new byte[] { 5, 6, 7, 8 }, 4);
                    Assert.Equal(0, buffer.Position);

                    buffer.Write(new byte[] { 9, 9, 9, 9 }, 4);
                    Assert.Equal(3UL, buffer.Count);

                    var data = new byte[4];
                    buffer.Read(data, 4, 0);
                    Assert.Equal(new byte[] { 9, 9, 9, 9 }, data);
                    buffer.Read(data, 4, 4);
                    Assert.Equal(new byte[] { 5, 6, 7, 8 }, data);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
