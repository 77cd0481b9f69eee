// The databases of the MongoDB server stand-in: a folder per database, a BSON file per collection (its documents one
// after another), and a file per collection with its index specifications; each file rewritten when it changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Stubs.MongoDb
{
    /// <summary>
    /// All databases stay in memory, and a collection reaches disk only when Save is called for it,
    /// which writes both of its files again. A database with no folder on disk can still be listed,
    /// because Database and Find add an empty entry for any name they are asked about.
    /// </summary>
    public sealed class Collection
    {
        public List<BsonDocument> Documents = new List<BsonDocument>();
        public List<BsonDocument> Indexes = new List<BsonDocument>();
    }

    public sealed class Store
    {
        private const string IndexesSuffix = ".indexes";
        private readonly string _folder;
        private readonly Dictionary<string, Dictionary<string, Collection>> _databases = new Dictionary<string, Dictionary<string, Collection>>();

        public Store(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            foreach (var databaseFolder in Directory.GetDirectories(folder))
            {
                var database = Database(Path.GetFileName(databaseFolder));
                foreach (var file in Directory.GetFiles(databaseFolder, "*.bson"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (!name.EndsWith(IndexesSuffix, StringComparison.Ordinal))
                    {
                        database[name] = new Collection { Documents = Read(file), Indexes = Read(Path.Combine(databaseFolder, name + IndexesSuffix + ".bson")) };
                    }
                }
            }
        }

        public IEnumerable<string> DatabaseNames => _databases.Keys;

        public Dictionary<string, Collection> Database(string name)
        {
            Dictionary<string, Collection> database;
            if (!_databases.TryGetValue(name, out database))
            {
                database = new Dictionary<string, Collection>();
                _databases.Add(name, database);
            }
            return database;
        }

        /// <summary>The collection, or null where it doesn't exist and isn't to be created.</summary>
        public Collection Find(string database, string name, bool create)
        {
            Collection collection;
            if (!Database(database).TryGetValue(name, out collection) && create)
            {
                collection = new Collection();
                collection.Indexes.Add(new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } });
                Database(database).Add(name, collection);
            }
            return collection;
        }

        public void Save(string database, string name)
        {
            var folder = Path.Combine(_folder, database);
            Directory.CreateDirectory(folder);
            var collection = Find(database, name, false);
            Write(Path.Combine(folder, name + ".bson"), collection.Documents);
            Write(Path.Combine(folder, name + IndexesSuffix + ".bson"), collection.Indexes);
        }

        public void DropDatabase(string name)
        {
            _databases.Remove(name);
            var folder = Path.Combine(_folder, name);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static List<BsonDocument> Read(string file)
        {
            var documents = new List<BsonDocument>();
            if (!File.Exists(file))
            {
                return documents;
            }
            var bytes = File.ReadAllBytes(file);
            for (var offset = 0; offset < bytes.Length; offset += BitConverter.ToInt32(bytes, offset))
            {
                documents.Add(BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(bytes, offset, BitConverter.ToInt32(bytes, offset))));
            }
            return documents;
        }

        private static void Write(string file, IEnumerable<BsonDocument> documents)
        {
            var temporary = file + ".new";
            using (var stream = File.Create(temporary))
            {
                foreach (var document in documents)
                {
                    var bytes = document.ToBson();
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(temporary, file);
        }
    }
}
