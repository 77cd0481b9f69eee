// The commands of the MongoDB server stand-in: those the Core's driver sends for its calls (handshake, SCRAM
// authentication, reads and writes of documents, cursors, indexes, users, dropDatabase, its log: getCmdLineOpts for
// where it is, logRotate to rename it with the time and start a new one; each command is logged). An unknown
// command is refused as the server refuses it (CommandNotFound) and named on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MongoDB.Bson;

namespace Stubs.MongoDb
{
    public sealed class CommandException : Exception
    {
        public CommandException(int code, string codeName, string message) : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        public int Code { get; }
        public string CodeName { get; }
    }

    /// <summary>What one connection has: its authenticated user and its SCRAM conversation.</summary>
    public sealed class Session
    {
        public int ConnectionId;
        public string User;
        public string ConversationDatabase;
        public Scram Conversation;
    }

    public sealed class Commands
    {
        private const string Admin = "admin";
        private const string Users = "system.users";
        private static readonly HashSet<string> Unauthenticated = new HashSet<string> { "hello", "ismaster", "buildinfo", "ping", "saslstart", "saslcontinue", "endsessions" };

        private readonly Store _store;
        private readonly string _logFile;
        /// <summary>
        /// Open cursors stay here until they are drained or killed and never expire, unlike mongod,
        /// which closes idle cursors after a timeout.
        /// </summary>
        private readonly Dictionary<long, Queue<BsonDocument>> _cursors = new Dictionary<long, Queue<BsonDocument>>();
        private long _lastCursorId;
        private int _lastConnectionId;

        public Commands(Store store, string folder)
        {
            _store = store;
            _logFile = Path.GetFullPath(Path.Combine(folder, "mongod.log"));
        }

        public BsonDocument Run(BsonDocument command, Session session)
        {
            var name = command.GetElement(0).Name;
            var database = command.GetValue("$db", Admin).AsString;
            try
            {
                lock (_store)
                {
                    // In this stub, authentication is required as soon as admin.system.users holds
                    // any user, unlike mongod, where access control follows its security settings
                    // and not whether users exist.
                    if (session.User == null && !Unauthenticated.Contains(name.ToLowerInvariant()) && UserDocuments().Any())
                    {
                        throw new CommandException(13, "Unauthorized", "command " + name + " requires authentication");
                    }
                    File.AppendAllText(_logFile, DateTime.UtcNow.ToString("o") + " " + database + " " + name + Environment.NewLine);
                    var result = Execute(name, command, database, session);
                    result["ok"] = 1.0;
                    return result;
                }
            }
            catch (CommandException e)
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName } };
            }
        }

        private BsonDocument Execute(string name, BsonDocument command, string database, Session session)
        {
            var collection = command[0].IsString ? command[0].AsString : null;
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return Hello(command, session);
                case "buildInfo":
                case "buildinfo":
                    // A fixed version, 6.0.0, is reported, where mongod reports its own build.
                    return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 } };
                case "ping":
                case "endSessions":
                    return new BsonDocument();
                case "saslStart":
                    return SaslStart(command, database, session);
                case "saslContinue":
                    return SaslContinue(command, session);
                case "getCmdLineOpts":
                    var parsed = new BsonDocument { { "storage", new BsonDocument("dbPath", Path.GetDirectoryName(_logFile)) }, { "systemLog", new BsonDocument { { "destination", "file" }, { "path", _logFile } } } };
                    // The arguments are built from the log file's folder, unlike mongod, which
                    // returns the options it was actually started with.
                    return new BsonDocument { { "argv", new BsonArray { "mongod", "--dbpath", Path.GetDirectoryName(_logFile), "--logpath", _logFile } }, { "parsed", parsed } };
                case "logRotate":
                    RotateLog();
                    return new BsonDocument();
                case "insert":
                    return Insert(database, collection, command["documents"].AsBsonArray);
                case "find":
                    return Find(database, collection, command);
                case "getMore":
                    return GetMore(command);
                case "killCursors":
                    foreach (var id in command["cursors"].AsBsonArray)
                    {
                        _cursors.Remove(id.ToInt64());
                    }
                    // Every id given is reported as killed, including ids that had no cursor,
                    // unlike mongod, which lists unknown ids under cursorsNotFound.
                    return new BsonDocument("cursorsKilled", command["cursors"]);
                case "count":
                    return Count(database, collection, command);
                case "distinct":
                    return Distinct(database, collection, command);
                case "aggregate":
                    return Cursor(database, collection, Query.Aggregate(Documents(database, collection), command["pipeline"].AsBsonArray), command);
                case "findAndModify":
                    return FindAndModify(database, collection, command);
                case "delete":
                    return Delete(database, collection, command["deletes"].AsBsonArray);
                case "createIndexes":
                    return CreateIndexes(database, collection, command["indexes"].AsBsonArray);
                case "dropIndexes":
                    return DropIndexes(database, collection, command["index"]);
                case "listIndexes":
                    var indexed = _store.Find(database, collection, false);
                    if (indexed == null)
                    {
                        throw new CommandException(26, "NamespaceNotFound", "ns does not exist: " + database + "." + collection);
                    }
                    return Cursor(database, collection, indexed.Indexes, command);
                case "listCollections":
                    var names = _store.Database(database).Keys.Select(x => new BsonDocument { { "name", x }, { "type", "collection" }, { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) } });
                    return Cursor(database, "$cmd.listCollections", Query.Filter(names, command.GetValue("filter", new BsonDocument()).AsBsonDocument), command);
                case "usersInfo":
                    return UsersInfo(command["usersInfo"], database);
                case "createUser":
                    return CreateUser(command, database);
                case "updateUser":
                    return UpdateUser(command, database);
                case "dropUser":
                    return DropUser(command["dropUser"].AsString, database);
                case "dropDatabase":
                    _store.DropDatabase(database);
                    return new BsonDocument("dropped", database);
                default:
                    Console.WriteLine("MongoDB stand-in: unknown command {0}", name);
                    throw new CommandException(59, "CommandNotFound", "no such command: '" + name + "'");
            }
        }

        private BsonDocument Hello(BsonDocument command, Session session)
        {
            if (session.ConnectionId == 0)
            {
                session.ConnectionId = ++_lastConnectionId;
            }
            var result = new BsonDocument
            {
                { "isWritablePrimary", true },
                { "ismaster", true },
                { "helloOk", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow },
                { "minWireVersion", 0 },
                { "maxWireVersion", 17 },
                { "readOnly", false },
                { "connectionId", session.ConnectionId }
            };
            if (command.Contains("saslSupportedMechs"))
            {
                var credentials = Credentials(command["saslSupportedMechs"].AsString);
                if (credentials != null)
                {
                    result["saslSupportedMechs"] = new BsonArray(credentials.Names);
                }
            }
            return result;
        }

        private BsonDocument SaslStart(BsonDocument command, string database, Session session)
        {
            session.Conversation = new Scram(command["mechanism"].AsString);
            session.ConversationDatabase = database;
            var answer = session.Conversation.Start(Encoding.UTF8.GetString(command["payload"].AsByteArray), user => Credentials(database + "." + user));
            return Step(answer, false);
        }

        private BsonDocument SaslContinue(BsonDocument command, Session session)
        {
            if (session.Conversation == null)
            {
                if (session.User != null)
                {
                    return Step(string.Empty, true);
                }
                throw new CommandException(17, "ProtocolError", "No SASL session state found");
            }
            var answer = session.Conversation.Finish(Encoding.UTF8.GetString(command["payload"].AsByteArray));
            session.User = session.ConversationDatabase + "." + session.Conversation.UserName;
            session.Conversation = null;
            return Step(answer, true);
        }

        private static BsonDocument Step(string payload, bool done)
        {
            return new BsonDocument { { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) } };
        }

        private void RotateLog()
        {
            if (File.Exists(_logFile))
            {
                File.Move(_logFile, _logFile + "." + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss.fffffff"));
            }
        }

        private List<BsonDocument> Documents(string database, string name)
        {
            var collection = _store.Find(database, name, false);
            return collection == null ? new List<BsonDocument>() : collection.Documents;
        }

        private BsonDocument Insert(string database, string name, BsonArray documents)
        {
            var collection = _store.Find(database, name, true);
            var errors = new BsonArray();
            var index = 0;
            foreach (BsonDocument document in documents)
            {
                if (!document.Contains("_id"))
                {
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }
                // Only _id is checked for duplicates, and the loop goes on after an error. This is
                // unlike mongod, which enforces every unique index and, for an ordered insert (the
                // default), stops at the first write error.
                if (collection.Documents.Any(x => x["_id"].Equals(document["_id"])))
                {
                    errors.Add(new BsonDocument { { "index", index }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + database + "." + name + " index: _id_ dup key: " + document["_id"] } });
                }
                else
                {
                    collection.Documents.Add(document);
                }
                index++;
            }
            _store.Save(database, name);
            var result = new BsonDocument("n", documents.Count - errors.Count);
            if (errors.Count > 0)
            {
                result["writeErrors"] = errors;
            }
            return result;
        }

        private BsonDocument Find(string database, string name, BsonDocument command)
        {
            var found = Query.Filter(Documents(database, name), command.GetValue("filter", new BsonDocument()).AsBsonDocument);
            if (command.Contains("sort"))
            {
                found = Query.Sort(found, command["sort"].AsBsonDocument);
            }
            found = found.Skip(command.GetValue("skip", 0).ToInt32());
            var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            if (limit > 0)
            {
                found = found.Take(limit);
            }
            if (command.Contains("projection"))
            {
                var projection = command["projection"].AsBsonDocument;
                found = found.Select(x => Query.Project(x, projection));
            }
            return Cursor(database, name, found.ToList(), command);
        }

        private BsonDocument Cursor(string database, string name, IEnumerable<BsonDocument> documents, BsonDocument command)
        {
            var cursorOptions = command.GetValue("cursor", new BsonDocument()).AsBsonDocument;
            var batchSize = command.GetValue("batchSize", cursorOptions.GetValue("batchSize", int.MaxValue)).ToInt32();
            var queue = new Queue<BsonDocument>(documents.Select(x => x.DeepClone().AsBsonDocument));
            // With no batch size, or with 0, the first batch holds every result, where mongod caps
            // a find's default first batch at 101 documents.
            var batch = Take(queue, batchSize == 0 ? int.MaxValue : batchSize);
            long id = 0;
            if (queue.Count > 0 && !command.GetValue("singleBatch", false).ToBoolean())
            {
                id = ++_lastCursorId;
                _cursors.Add(id, queue);
            }
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", database + "." + name } });
        }

        private BsonDocument GetMore(BsonDocument command)
        {
            var id = command["getMore"].ToInt64();
            Queue<BsonDocument> queue;
            if (!_cursors.TryGetValue(id, out queue))
            {
                throw new CommandException(43, "CursorNotFound", "cursor id " + id + " not found");
            }
            var batch = Take(queue, command.GetValue("batchSize", int.MaxValue).ToInt32());
            if (queue.Count == 0)
            {
                _cursors.Remove(id);
                id = 0;
            }
            var ns = command["$db"].AsString + "." + command["collection"].AsString;
            return new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", ns } });
        }

        private static BsonArray Take(Queue<BsonDocument> queue, int count)
        {
            var batch = new BsonArray();
            while (queue.Count > 0 && batch.Count < count)
            {
                batch.Add(queue.Dequeue());
            }
            return batch;
        }

        private BsonDocument Count(string database, string name, BsonDocument command)
        {
            var found = Query.Filter(Documents(database, name), command.GetValue("query", new BsonDocument()).AsBsonDocument)
                .Skip(command.GetValue("skip", 0).ToInt32());
            var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            return new BsonDocument("n", (limit > 0 ? found.Take(limit) : found).Count());
        }

        private BsonDocument Distinct(string database, string name, BsonDocument command)
        {
            var values = new List<BsonValue>();
            foreach (var document in Query.Filter(Documents(database, name), command.GetValue("query", new BsonDocument()).AsBsonDocument))
            {
                foreach (var value in Query.Values(document, command["key"].AsString))
                {
                    foreach (var item in value.IsBsonArray ? value.AsBsonArray.Values : new[] { value })
                    {
                        if (!values.Any(x => Query.Compare(x, item) == 0))
                        {
                            values.Add(item);
                        }
                    }
                }
            }
            return new BsonDocument("values", new BsonArray(values));
        }

        private BsonDocument FindAndModify(string database, string name, BsonDocument command)
        {
            var query = command.GetValue("query", new BsonDocument()).AsBsonDocument;
            var found = Query.Filter(Documents(database, name), query);
            if (command.Contains("sort"))
            {
                found = Query.Sort(found, command["sort"].AsBsonDocument);
            }
            var document = found.FirstOrDefault();
            BsonValue value = BsonNull.Value;
            var lastError = new BsonDocument("n", document == null ? 0 : 1);
            if (command.GetValue("remove", false).ToBoolean())
            {
                if (document != null)
                {
                    _store.Find(database, name, false).Documents.Remove(document);
                    value = document;
                }
            }
            else
            {
                var update = command["update"].AsBsonDocument;
                var returnNew = command.GetValue("new", false).ToBoolean();
                lastError["updatedExisting"] = document != null;
                if (document == null && command.GetValue("upsert", false).ToBoolean())
                {
                    document = Query.Upserted(query);
                    _store.Find(database, name, true).Documents.Add(document);
                    lastError["n"] = 1;
                    lastError["upserted"] = document.GetValue("_id", BsonNull.Value);
                }
                if (document != null)
                {
                    var before = document.DeepClone();
                    Query.Update(document, update);
                    // With upsert and new false, this stub returns the document built from the
                    // query, where mongod returns null for a document that did not exist before.
                    value = returnNew ? document.DeepClone() : before;
                }
            }
            if (document != null)
            {
                _store.Save(database, name);
            }
            if (value.IsBsonDocument && command.Contains("fields"))
            {
                value = Query.Project(value.AsBsonDocument, command["fields"].AsBsonDocument);
            }
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", value } };
        }

        private BsonDocument Delete(string database, string name, BsonArray deletes)
        {
            var collection = _store.Find(database, name, false);
            var removed = 0;
            foreach (BsonDocument delete in deletes)
            {
                if (collection == null)
                {
                    break;
                }
                var found = Query.Filter(collection.Documents, delete["q"].AsBsonDocument);
                if (delete.GetValue("limit", 0).ToInt32() == 1)
                {
                    found = found.Take(1);
                }
                foreach (var document in found.ToList())
                {
                    collection.Documents.Remove(document);
                    removed++;
                }
            }
            if (removed > 0)
            {
                _store.Save(database, name);
            }
            return new BsonDocument("n", removed);
        }

        private BsonDocument CreateIndexes(string database, string name, BsonArray indexes)
        {
            var created = _store.Find(database, name, false) == null;
            var collection = _store.Find(database, name, true);
            var before = collection.Indexes.Count;
            foreach (BsonDocument index in indexes)
            {
                if (!collection.Indexes.Any(x => x["name"] == index["name"]))
                {
                    var specification = new BsonDocument("v", 2);
                    specification.AddRange(index);
                    collection.Indexes.Add(specification);
                }
            }
            _store.Save(database, name);
            return new BsonDocument { { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count } };
        }

        private BsonDocument DropIndexes(string database, string name, BsonValue index)
        {
            var collection = _store.Find(database, name, false);
            if (collection == null)
            {
                throw new CommandException(26, "NamespaceNotFound", "ns not found " + database + "." + name);
            }
            var before = collection.Indexes.Count;
            // A name or key that matches no index is silently ignored, unlike mongod, which
            // refuses it with IndexNotFound.
            collection.Indexes.RemoveAll(x => x["name"] != "_id_" && (index == "*" || x["name"] == index || x["key"] == index));
            _store.Save(database, name);
            return new BsonDocument("nIndexesWas", before);
        }

        private IEnumerable<BsonDocument> UserDocuments()
        {
            return Documents(Admin, Users);
        }

        private BsonDocument User(string id)
        {
            return UserDocuments().FirstOrDefault(x => x["_id"] == id);
        }

        private BsonDocument Credentials(string id)
        {
            var user = User(id);
            return user == null ? null : user["credentials"].AsBsonDocument;
        }

        private BsonDocument UsersInfo(BsonValue which, string database)
        {
            var users = UserDocuments().Where(x => x["db"] == database);
            if (which.IsString)
            {
                users = users.Where(x => x["user"] == which);
            }
            else if (which.IsBsonDocument)
            {
                users = UserDocuments().Where(x => x["user"] == which["user"] && x["db"] == which["db"]);
            }
            var info = users.Select(x => new BsonDocument
            {
                { "_id", x["_id"] }, { "userId", x["userId"] }, { "user", x["user"] }, { "db", x["db"] }, { "roles", x["roles"] },
                { "mechanisms", new BsonArray(x["credentials"].AsBsonDocument.Names) }
            });
            return new BsonDocument("users", new BsonArray(info));
        }

        private BsonDocument CreateUser(BsonDocument command, string database)
        {
            var name = command["createUser"].AsString;
            if (User(database + "." + name) != null)
            {
                throw new CommandException(51003, "Location51003", "User \"" + name + "@" + database + "\" already exists");
            }
            _store.Find(Admin, Users, true).Documents.Add(new BsonDocument
            {
                { "_id", database + "." + name }, { "userId", new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard) },
                { "user", name }, { "db", database },
                { "credentials", Scram.CreateCredentials(name, command["pwd"].AsString) },
                { "roles", Roles(command.GetValue("roles", new BsonArray()).AsBsonArray, database) }
            });
            _store.Save(Admin, Users);
            return new BsonDocument();
        }

        private BsonDocument UpdateUser(BsonDocument command, string database)
        {
            var name = command["updateUser"].AsString;
            var user = User(database + "." + name);
            if (user == null)
            {
                throw new CommandException(11, "UserNotFound", "Could not find user \"" + name + "\" for db \"" + database + "\"");
            }
            if (command.Contains("pwd"))
            {
                user["credentials"] = Scram.CreateCredentials(name, command["pwd"].AsString);
            }
            if (command.Contains("roles"))
            {
                user["roles"] = Roles(command["roles"].AsBsonArray, database);
            }
            _store.Save(Admin, Users);
            return new BsonDocument();
        }

        private BsonDocument DropUser(string name, string database)
        {
            var user = User(database + "." + name);
            if (user == null)
            {
                throw new CommandException(11, "UserNotFound", "User '" + name + "@" + database + "' not found");
            }
            _store.Find(Admin, Users, false).Documents.Remove(user);
            _store.Save(Admin, Users);
            return new BsonDocument();
        }

        private static BsonArray Roles(BsonArray roles, string database)
        {
            return new BsonArray(roles.Select(x => x.IsString ? new BsonDocument { { "role", x }, { "db", database } } : x));
        }
    }
}
