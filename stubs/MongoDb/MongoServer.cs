// The wire protocol of the MongoDB server stand-in: OP_QUERY (the driver's first handshake on admin.$cmd, answered
// with OP_REPLY) and OP_MSG (every command after it). Compression is not advertised, so OP_COMPRESSED never comes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace Stubs.MongoDb
{
    public sealed class MongoServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private const uint ChecksumPresent = 1;
        private const uint MoreToCome = 2;

        private readonly TcpListener _listener;
        private readonly Commands _commands;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private int _requestId;

        /// <summary>Listens on the port of this machine (0 takes a free one) with the databases in the folder.</summary>
        public MongoServer(int port, string folder)
        {
            _commands = new Commands(new Store(folder), folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "mongo accept" }.Start();
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    client.Close();
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "mongo connection" }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            var session = new Session();
            try
            {
                using (var stream = client.GetStream())
                {
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        var length = reader.ReadInt32();
                        var requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        var opCode = reader.ReadInt32();
                        var body = reader.ReadBytes(length - 16);
                        byte[] reply = null;
                        if (opCode == OpMsg)
                        {
                            reply = HandleMsg(body, requestId, session);
                        }
                        else if (opCode == OpQuery)
                        {
                            reply = HandleQuery(body, requestId, session);
                        }
                        else
                        {
                            throw new NotSupportedException("Unsupported op code " + opCode);
                        }

                        if (reply != null)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException || e is SocketException)
            {
                // the client went away
            }
            finally
            {
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Close();
            }
        }

        private byte[] HandleMsg(byte[] body, int requestId, Session session)
        {
            var flags = BitConverter.ToUInt32(body, 0);
            // The trailing CRC-32C checksum is cut off without being checked, whereas mongod
            // rejects a message whose checksum does not match.
            var end = body.Length - ((flags & ChecksumPresent) != 0 ? 4 : 0);
            var position = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            while (position < end)
            {
                var kind = body[position++];
                var size = BitConverter.ToInt32(body, position);
                if (kind == 0)
                {
                    // A second kind-0 section replaces the first here, whereas mongod refuses a
                    // message with more than one body section.
                    command = ReadDocument(body, position, size);
                }
                else
                {
                    var sectionEnd = position + size;
                    var p = position + 4;
                    var identifierEnd = Array.IndexOf(body, (byte)0, p);
                    var identifier = Encoding.UTF8.GetString(body, p, identifierEnd - p);
                    var documents = new BsonArray();
                    for (p = identifierEnd + 1; p < sectionEnd; p += BitConverter.ToInt32(body, p))
                    {
                        documents.Add(ReadDocument(body, p, BitConverter.ToInt32(body, p)));
                    }
                    sequences.Add(new KeyValuePair<string, BsonArray>(identifier, documents));
                }
                position += size;
            }

            foreach (var sequence in sequences)
            {
                // A sequence whose identifier is already a field of the body overwrites that field
                // here, whereas mongod refuses the duplicate field.
                command[sequence.Key] = sequence.Value;
            }

            var result = _commands.Run(command, session);
            if ((flags & MoreToCome) != 0)
            {
                return null;
            }

            var document = result.ToBson();
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            WriteHeader(writer, 16 + 4 + 1 + document.Length, requestId, OpMsg);
            writer.Write(0u);
            writer.Write((byte)0);
            writer.Write(document);
            return reply.ToArray();
        }

        private byte[] HandleQuery(byte[] body, int requestId, Session session)
        {
            var nameEnd = Array.IndexOf(body, (byte)0, 4);
            var collection = Encoding.UTF8.GetString(body, 4, nameEnd - 4);
            var position = nameEnd + 1 + 8;
            var query = ReadDocument(body, position, BitConverter.ToInt32(body, position));
            if (!collection.EndsWith(".$cmd", StringComparison.Ordinal))
            {
                throw new NotSupportedException("Only commands are served through OP_QUERY, not a query of " + collection);
            }

            if (query.Contains("$query"))
            {
                query = query["$query"].AsBsonDocument;
            }
            query["$db"] = collection.Substring(0, collection.Length - 5);
            var document = _commands.Run(query, session).ToBson();
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            WriteHeader(writer, 16 + 20 + document.Length, requestId, OpReply);
            writer.Write(0);
            writer.Write(0L);
            writer.Write(0);
            writer.Write(1);
            writer.Write(document);
            return reply.ToArray();
        }

        private void WriteHeader(BinaryWriter writer, int length, int responseTo, int opCode)
        {
            writer.Write(length);
            writer.Write(Interlocked.Increment(ref _requestId));
            writer.Write(responseTo);
            writer.Write(opCode);
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
        {
            using (var reader = new BsonBinaryReader(new MemoryStream(buffer, offset, size)))
            {
                return BsonSerializer.Deserialize<BsonDocument>(reader);
            }
        }
    }
}
