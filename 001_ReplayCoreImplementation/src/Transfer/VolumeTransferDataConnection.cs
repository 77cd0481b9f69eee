using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Authentication;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// The TCP connection to the block data port of a protected machine's agent, over which a volume's
    /// blocks are read. Little endian throughout:
    /// on connect the agent sends a challenge (length, bytes); the Core answers with its user name and
    /// the digest response (each length, bytes) and the agent accepts (1) or refuses (0).
    /// A request is the volume's GUID name (length, UTF-8 bytes), the block offset (8 bytes) and the
    /// block count (4 bytes). A response starts with a preamble: success (1 byte) and a length (4 bytes);
    /// on success the data follows (with verification, a hash of the data, length and bytes, comes
    /// first), otherwise the agent's error object (data contract XML) of that length.
    /// </summary>
    public class VolumeTransferDataConnection : IVolumeTransferDataConnectionWithVerification
    {
        private readonly IDigestAuthenticatorClient _authenticator;
        private readonly string _hostName;
        private readonly ushort _portNumber;
        private readonly CancellationToken _cancellationToken;
        private TcpClient _client;
        private BinaryReader _reader;
        private BinaryWriter _writer;
        private CancellationTokenRegistration _cancellation;

        public VolumeTransferDataConnection(IDigestAuthenticatorClient authenticator, string hostName, ushort portNumber, CancellationToken cancellationToken)
        {
            _authenticator = authenticator;
            _hostName = hostName;
            _portNumber = portNumber;
            _cancellationToken = cancellationToken;
        }

        public void Initialize()
        {
            _cancellationToken.ThrowIfCancellationRequested();
            _client = new TcpClient { NoDelay = true };
            _client.Connect(_hostName, _portNumber);
            _cancellation = _cancellationToken.Register(() => _client.Close());
            var stream = _client.GetStream();
            _reader = new BinaryReader(stream);
            _writer = new BinaryWriter(stream);

            var challenge = ReadBlock();
            WriteBlock(Encoding.UTF8.GetBytes(_authenticator.UserName ?? string.Empty));
            WriteBlock(_authenticator.CreateResponse(challenge));
            _writer.Flush();
            if (_reader.ReadByte() != 1)
            {
                throw new UnauthorizedAccessException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "The agent at {0}:{1} refused the transfer's credentials", _hostName, _portNumber));
            }
        }

        public void SendRequest(TransferDataIORequest ioRequest)
        {
            WriteBlock(Encoding.UTF8.GetBytes(ioRequest.VolumeName == null ? string.Empty : ioRequest.VolumeName.GuidName ?? string.Empty));
            _writer.Write(ioRequest.BlockOffset);
            _writer.Write(ioRequest.BlockLength);
            _writer.Flush();
        }

        public void ReadResponsePreamble(out bool successFlag, out uint length)
        {
            successFlag = _reader.ReadByte() == 1;
            length = _reader.ReadUInt32();
        }

        public int ReadData(byte[] buffer, int offsetIntoBuffer, int maxBytesToRead)
        {
            return _reader.Read(buffer, offsetIntoBuffer, maxBytesToRead);
        }

        public void ReadDataExactly(byte[] buffer, int offsetIntoBuffer, int totalBytesToRead)
        {
            var read = 0;
            while (read < totalBytesToRead)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var n = _reader.Read(buffer, offsetIntoBuffer + read, totalBytesToRead - read);
                if (n == 0)
                {
                    throw new EndOfStreamException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "The agent at {0}:{1} closed the connection after {2} of {3} bytes", _hostName, _portNumber, read, totalBytesToRead));
                }

                read += n;
            }
        }

        public T ReadResponseObject<T>(int length)
        {
            var bytes = new byte[length];
            ReadDataExactly(bytes, 0, length);
            using (var stream = new MemoryStream(bytes))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public byte[] ReadDataHash()
        {
            return ReadBlock();
        }

        public void Skip(uint length)
        {
            var buffer = new byte[Math.Min(length, 81920u)];
            var left = length;
            while (left > 0)
            {
                var n = (uint)_reader.Read(buffer, 0, (int)Math.Min(left, (uint)buffer.Length));
                if (n == 0)
                {
                    return;
                }

                left -= n;
            }
        }

        public void Dispose()
        {
            _cancellation.Dispose();
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }

        private byte[] ReadBlock()
        {
            var length = _reader.ReadInt32();
            var bytes = new byte[length];
            ReadDataExactly(bytes, 0, length);
            return bytes;
        }

        private void WriteBlock(byte[] bytes)
        {
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }
    }
}
