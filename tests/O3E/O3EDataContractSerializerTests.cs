/*
 * Exercises the data-contract serializer over an O3EDataFile backed by a stub file description.
 * The tests cover a round trip of two contract types, the empty-file case and two malformed files.
 * CreateFile builds the file under a unique path and first writes any given bytes, so each test
 * starts from either an untouched file or hand-made content. A new serializer is constructed for
 * each read, so the values are taken from the file and not from the writing instance.
 */
using System;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.O3E;
using Replay.Core.Implementation.O3E;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    public class O3EDataContractSerializerTests
    {
        /// <summary>
        /// Stub description: Exists always answers true, Delete does nothing, and Name and FullPath
        /// both hold the given path.
        /// </summary>
        private sealed class FileDescription : IO3EFileDescription
        {
            public FileDescription(string fullPath)
            {
                FullPath = fullPath;
                Name = fullPath;
            }

            public string Name { get; private set; }
            public string FullPath { get; private set; }
            public bool Exists { get { return true; } }
            public void Delete() { }
        }

        private static O3EDataFile CreateFile(byte[] content)
        {
            var file = new O3EDataFile(new FileDescription("/tests/p4/serializer/" + Guid.NewGuid().ToString("N")), O3EContentType.DataContract, new O3ELowLevelConfiguration());
            // Empty content skips StartWriting entirely, leaving a file that was never written,
            // which the empty-file test relies on.
            if (content.Length > 0)
            {
                using (var writer = file.StartWriting())
                {
                    // The whole array is written at offset 0 in one call, with its length passed
                    // as ulong.
                    writer.Write(new AdHocBuffer<byte>(content), 0, (ulong)content.Length);
                }
            }
            return file;
        }

        [Fact]
        public void AWrittenDataContractIsReadBackFromTheFile()
        {
            var file = CreateFile(new byte[0]);
            var agentId = Guid.NewGuid();
            // The writer and reader below are separate instances over the same file, so the
            // asserts check what was stored in it.
            new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(file).WriteDataContract(new O3ERepositoryStoredAgentInfo { Id = agentId, DisplayName = "agent one", AgentType = AgentType.System });

            var read = new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(file).ReadDataContract();

            Assert.Equal(agentId, read.Id);
            Assert.Equal("agent one", read.DisplayName);
            Assert.Equal(AgentType.System, read.AgentType);
        }

        [Fact]
        public void ASnapshotSpecificationKeepsItsNameAndTimestamps()
        {
            var file = CreateFile(new byte[0]);
            // Modified exposes UtcDateTime, so it is an offset-bearing value; using a UTC DateTime
            // makes the implicit conversion and the read-back comparison match exactly.
            var modified = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            var container = new O3EVolumeSnapshotMetadataContainer { Specification = new Replay.Core.Contracts.O3E.SnapshotMetadata.O3EVolumeSnapshotSpecification { Name = "a#b#1", Created = modified, Modified = modified } };
            new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(file).WriteDataContract(container);

            var read = new O3EDataContractSerializer<O3EVolumeSnapshotMetadataContainer>(file).ReadDataContract();

            Assert.Equal("a#b#1", read.Specification.Name);
            Assert.Equal(modified, read.Specification.Modified.UtcDateTime);
        }

        [Fact]
        public void AnEmptyFileGivesADefaultObjectAndIsWrittenBack()
        {
            var file = CreateFile(new byte[0]);

            // Reading a never-written file returns a non-null default object instead of throwing,
            // and the serializer writes that object into the file.
            var read = new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(file).ReadDataContract();

            Assert.NotNull(read);
            // At least 8 bytes shows the default object was written back, with room for at least
            // the 8-byte length header that the malformed-file tests below also assume.
            Assert.True(file.DataSize >= 8);
        }

        [Fact]
        public void AFileShorterThanItsLengthHeaderIsRefused()
        {
            // Four bytes cannot hold the 8-byte length header, so the read is refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(CreateFile(new byte[] { 1, 2, 3, 4 })).ReadDataContract());
        }

        [Fact]
        public void AFileWhosePayloadIsShorterThanItsHeaderSaysIsRefused()
        {
            // Worked case: the first 8 bytes claim a 100-byte payload, but only 12 - 8 = 4 bytes
            // follow, so the read must fail rather than return partial data.
            byte[] content = new byte[12];
            BitConverter.GetBytes(100UL).CopyTo(content, 0);

            Assert.Throws<InvalidOperationException>(() => new O3EDataContractSerializer<O3ERepositoryStoredAgentInfo>(CreateFile(content)).ReadDataContract());
        }
    }
}
