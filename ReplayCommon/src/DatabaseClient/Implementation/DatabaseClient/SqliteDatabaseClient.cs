/*
 * Stores records of T in one SQLite table per client and reads them back by deserializing the
 * whole-record column. The column list and the key list are worked out once per T by reflection.
 * OpenConnection must run first to create or widen the table; until it has, every member that
 * touches the database throws InvalidOperationException. All database work of one instance runs
 * under one lock, and writes of several rows run in one transaction. Keys, selections and removals
 * all become lists of Condition, which BuildWhere turns into a parameterized WHERE.
 */
namespace DatabaseClient.Implementation.DatabaseClient
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Data;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using global::DatabaseClient.Contracts.DatabaseClient;
    using global::DatabaseClient.Contracts.SelectionProvider;

    /// <summary>
    /// A table of records of T in a SQLite database file "&lt;table&gt;.db" in the configured folder.
    /// Each record is kept whole (DataContract XML) together with a column per simple public property
    /// (string, Guid, numbers, bool, enum, DateTime), which selections and keys compare, and one "Member.Property"
    /// column per simple data member of a data member that is a record of its own (a volume image header's
    /// ReplayInfo.Id); a name that is no column stands for the first column ending in "." and the name.
    /// The key of a record is the properties marked [Key]; without such, Id (with Number and AgentId
    /// where T has them), else AgentId, else Name, else every simple property.
    /// </summary>
    public class SqliteDatabaseClient<T> : IDatabaseClient<T>
        where T : class
    {
        /// <summary>
        /// Only this column is ever read back. The other columns exist for WHERE clauses and keys,
        /// so a property without a column still round-trips inside this XML.
        /// </summary>
        private const string DataColumn = "__Data";

        private static readonly Column[] _columns = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .Select(p => new Column(p.Name, p, r => p.GetValue(r, null)))
            .Concat(NestedColumns())
            .ToArray();

        /// <summary>
        /// Static initializers run in textual order, and FindKeyColumns reads _columns through
        /// Find, so this field must stay below _columns or it would see null.
        /// </summary>
        private static readonly Column[] _keyColumns = FindKeyColumns();

        /// <summary>
        /// Guards _connection and every command of this instance.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _tableName;
        private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(T));
        private SQLiteConnection _connection;

        public SqliteDatabaseClient(IClientConfiguration configuration, string tableName)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            Configuration = configuration;
            // Every character other than a letter or digit becomes '_', so "my-cache.v2" gives
            // "my_cache_v2". The result names both the table and its file, so names that differ
            // only in such characters share them.
            _tableName = new string(tableName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        public IClientConfiguration Configuration { get; private set; }

        public IClientConfiguration ReadConfiguration()
        {
            return Configuration;
        }

        /// <summary>
        /// Calling it again while the connection is open does nothing. The database is the file
        /// "&lt;table&gt;.db" in the configured folder, so each table lives in its own file.
        /// </summary>
        public void OpenConnection()
        {
            lock (_lock)
            {
                if (_connection != null)
                {
                    return;
                }

                Directory.CreateDirectory(Configuration.DatabasePath);
                var builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = Path.Combine(Configuration.DatabasePath, _tableName + ".db"),
                    Version = 3
                };

                var connection = new SQLiteConnection(builder.ConnectionString);
                connection.Open();
                // If creating or widening the table fails, the connection is closed and
                // _connection stays null, so a later call starts over.
                try
                {
                    CreateTable(connection);
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                _connection = connection;
            }
        }

        /// <summary>
        /// Each key field becomes an equality condition resolved by Find. A key with no fields
        /// gives no WHERE and returns the first row of the table; when several rows match, only the
        /// first one read is returned.
        /// </summary>
        public T SelectByKey(IKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            var conditions = key.Fields.Select(f => new Condition(f.Key, Is.EqualTo, f.Value)).ToList();
            return Query(conditions).FirstOrDefault();
        }

        public T[] SelectAll()
        {
            return Query(new List<Condition>()).ToArray();
        }

        public int Count()
        {
            lock (_lock)
            {
                using (var command = CreateCommand("SELECT COUNT(*) FROM " + Quote(_tableName)))
                {
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public void Insert(T record)
        {
            InsertRange(new[] { record });
        }

        /// <summary>
        /// All records go in one transaction. A null record throws from InsertRecord, and the
        /// uncommitted transaction is rolled back when it is disposed, so none of the batch is
        /// kept. No key is checked, so inserting a record whose key already exists adds a second
        /// row.
        /// </summary>
        public void InsertRange(IEnumerable<T> records)
        {
            if (records == null)
            {
                throw new ArgumentNullException("records");
            }

            lock (_lock)
            {
                using (var transaction = GetConnection().BeginTransaction())
                {
                    foreach (var record in records)
                    {
                        InsertRecord(record, transaction);
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Replaces the record with the same key; inserts it when there is none.
        /// </summary>
        public void Update(T record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            lock (_lock)
            {
                using (var transaction = GetConnection().BeginTransaction())
                {
                    // The delete removes every row with this record's key, so any duplicates
                    // collapse into the one row inserted next. Both steps commit together or not
                    // at all.
                    DeleteRecord(record, transaction);
                    InsertRecord(record, transaction);
                    transaction.Commit();
                }
            }
        }

        public void Remove(T record)
        {
            RemoveRange(new[] { record });
        }

        /// <summary>
        /// Each record is deleted by its key in one transaction; a null entry throws and undoes the
        /// deletes before it.
        /// </summary>
        public void RemoveRange(T[] records)
        {
            if (records == null)
            {
                throw new ArgumentNullException("records");
            }

            lock (_lock)
            {
                using (var transaction = GetConnection().BeginTransaction())
                {
                    foreach (var record in records)
                    {
                        DeleteRecord(record, transaction);
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Empties the table but keeps the table itself, its columns and its index.
        /// </summary>
        public void RemoveAll()
        {
            lock (_lock)
            {
                using (var command = CreateCommand("DELETE FROM " + Quote(_tableName)))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Query is handed to the selection provider as the function that runs a list of conditions
        /// against this client, and the first condition is added at once.
        /// </summary>
        public ISelectionProvider<T> Where(Expression<Func<T, object>> field, Is comparison, object value)
        {
            return new SqliteSelectionProvider<T>(conditions => Query(conditions)).Where(field, comparison, value);
        }

        public IDbConnection GetUnderlyingConnection()
        {
            return GetConnection();
        }

        /// <summary>
        /// A second call does nothing. Because _connection is null again afterwards, OpenConnection
        /// can open the client anew.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_connection != null)
                {
                    _connection.Dispose();
                    _connection = null;
                }
            }
        }

        /// <summary>
        /// A lambda on a value-type property is wrapped in a Convert to object, which is peeled off
        /// first. Only the last member's name is returned, so r =&gt; r.ReplayInfo.Id gives "Id".
        /// Find then maps that to T's own Id column if there is one, else to the first column
        /// ending in ".Id".
        /// </summary>
        internal static string ColumnOf(Expression<Func<T, object>> field)
        {
            Expression body = field.Body;
            var unary = body as UnaryExpression;
            if (unary != null && unary.NodeType == ExpressionType.Convert)
            {
                body = unary.Operand;
            }

            var member = body as MemberExpression;
            if (member == null || !(member.Member is PropertyInfo))
            {
                throw new ArgumentException("The field must be a property of the record", "field");
            }

            return member.Member.Name;
        }

        /// <summary>
        /// Reads only the XML column and deserializes each row. The rows are gathered in a list
        /// inside the lock, so the reader is closed before the caller sees them.
        /// </summary>
        private IEnumerable<T> Query(IList<Condition> conditions)
        {
            var result = new List<T>();
            lock (_lock)
            {
                using (var command = GetConnection().CreateCommand())
                {
                    command.CommandText = "SELECT " + Quote(DataColumn) + " FROM " + Quote(_tableName) + BuildWhere(command, conditions);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(Deserialize(reader.GetString(0)));
                        }
                    }
                }
            }

            return result;
        }

        private static string BuildWhere(SQLiteCommand command, IList<Condition> conditions)
        {
            if (conditions.Count == 0)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            for (int i = 0; i < conditions.Count; i++)
            {
                var condition = conditions[i];
                var column = Find(condition.Column);
                if (column == null)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a field of {1}", condition.Column, typeof(T).Name));
                }

                var parameterName = "@p" + i.ToString(CultureInfo.InvariantCulture);
                var value = ToDatabaseValue(condition.Value);
                // In SQL "= NULL" matches no row, so a null compared for equality or inequality
                // becomes IS NULL or IS NOT NULL. With any other comparison the null is bound and
                // matches nothing. The skipped parameter number leaves a gap in the numbering.
                if (value == DBNull.Value && (condition.Comparison == Is.EqualTo || condition.Comparison == Is.NotEqualTo))
                {
                    parts.Add(Quote(column.Name) + (condition.Comparison == Is.EqualTo ? " IS NULL" : " IS NOT NULL"));
                    continue;
                }

                parts.Add(Quote(column.Name) + " " + Operator(condition.Comparison) + " " + parameterName);
                command.Parameters.AddWithValue(parameterName, value);
            }

            return " WHERE " + string.Join(" AND ", parts);
        }

        private static string Operator(Is comparison)
        {
            switch (comparison)
            {
                case Is.EqualTo:
                    return "=";
                case Is.NotEqualTo:
                    return "<>";
                case Is.LessThan:
                    return "<";
                case Is.LessThanOrEqualTo:
                    return "<=";
                case Is.GreaterThan:
                    return ">";
                case Is.GreaterThanOrEqualTo:
                    return ">=";
                // SQLite's LIKE takes its wildcards "%" and "_" from the value itself and ignores
                // ASCII case by default.
                case Is.Like:
                    return "LIKE";
                default:
                    throw new ArgumentOutOfRangeException("comparison");
            }
        }

        private void InsertRecord(T record, SQLiteTransaction transaction)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            // The statement names every column plus __Data, so columns left in the table by
            // properties since removed get NULL. A nested column whose owner is null also stores
            // NULL.
            using (var command = GetConnection().CreateCommand())
            {
                command.Transaction = transaction;
                var names = _columns.Select(c => Quote(c.Name)).Concat(new[] { Quote(DataColumn) });
                var parameters = _columns.Select((c, i) => "@c" + i.ToString(CultureInfo.InvariantCulture)).Concat(new[] { "@data" }).ToList();
                command.CommandText = "INSERT INTO " + Quote(_tableName) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", parameters) + ")";
                for (int i = 0; i < _columns.Length; i++)
                {
                    command.Parameters.AddWithValue(parameters[i], ToDatabaseValue(_columns[i].Get(record)));
                }

                command.Parameters.AddWithValue("@data", Serialize(record));
                command.ExecuteNonQuery();
            }
        }

        private void DeleteRecord(T record, SQLiteTransaction transaction)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            // The record's key values become the conditions, so every row with an equal key is
            // deleted, not just one. When T has no simple property, the key list is empty,
            // BuildWhere returns no WHERE, and the statement empties the table.
            var conditions = _keyColumns.Select(c => new Condition(c.Name, Is.EqualTo, c.Get(record))).ToList();
            using (var command = GetConnection().CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM " + Quote(_tableName) + BuildWhere(command, conditions);
                command.ExecuteNonQuery();
            }
        }

        private void CreateTable(SQLiteConnection connection)
        {
            // Only __Data is NOT NULL. Property columns accept null, which nullable properties and
            // null nested owners need.
            var columns = _columns.Select(c => Quote(c.Name) + " " + SqlType(c.Property.PropertyType)).Concat(new[] { Quote(DataColumn) + " TEXT NOT NULL" });
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE IF NOT EXISTS " + Quote(_tableName) + " (" + string.Join(", ", columns) + ")";
                command.ExecuteNonQuery();
            }

            // A table of an older T may lack columns of properties added since.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                // table_info returns one row per column, with the column name at index 1. The set
                // ignores case, as SQLite identifiers do.
                command.CommandText = "PRAGMA table_info(" + Quote(_tableName) + ")";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existing.Add(reader.GetString(1));
                    }
                }
            }

            foreach (var column in _columns.Where(c => !existing.Contains(c.Name)))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE " + Quote(_tableName) + " ADD COLUMN " + Quote(column.Name) + " " + SqlType(column.Property.PropertyType);
                    command.ExecuteNonQuery();
                }
            }

            // The key index is not unique. It is made only when the key is a proper subset of the
            // columns, so a key of every column gets none.
            if (_keyColumns.Length > 0 && _keyColumns.Length < _columns.Length)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE INDEX IF NOT EXISTS " + Quote("IX_" + _tableName + "_Key") + " ON " + Quote(_tableName) + " (" +
                                          string.Join(", ", _keyColumns.Select(c => Quote(c.Name))) + ")";
                    command.ExecuteNonQuery();
                }
            }
        }

        private SQLiteConnection GetConnection()
        {
            var connection = _connection;
            if (connection == null)
            {
                throw new InvalidOperationException("The connection of the database client is not open");
            }

            return connection;
        }

        private SQLiteCommand CreateCommand(string text)
        {
            var command = GetConnection().CreateCommand();
            command.CommandText = text;
            return command;
        }

        private string Serialize(T record)
        {
            var builder = new StringBuilder();
            // The writer must be disposed, which flushes it, before the builder is read; otherwise
            // the XML could be incomplete.
            using (var writer = XmlWriter.Create(builder))
            {
                _serializer.WriteObject(writer, record);
            }

            return builder.ToString();
        }

        private T Deserialize(string data)
        {
            using (var reader = XmlReader.Create(new StringReader(data)))
            {
                return (T)_serializer.ReadObject(reader);
            }
        }

        /// <summary>
        /// Looks only one level deep. The owner must be a data member whose own type carries
        /// [DataContract], and only the owner type's simple data members become columns. The loop
        /// variables are copied so each getter closes over its own pair. A getter returns null when
        /// the owner's value is null.
        /// </summary>
        private static IEnumerable<Column> NestedColumns()
        {
            foreach (var parent in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(DataMemberAttribute), true) && p.PropertyType.IsDefined(typeof(DataContractAttribute), false) && !IsSimple(p.PropertyType)))
            {
                var owner = parent;
                foreach (var child in owner.PropertyType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.IsDefined(typeof(DataMemberAttribute), true) && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType)))
                {
                    var property = child;
                    yield return new Column(owner.Name + "." + property.Name, property, r =>
                    {
                        var value = owner.GetValue(r, null);
                        return value == null ? null : property.GetValue(value, null);
                    });
                }
            }
        }

        private static Column Find(string name)
        {
            // Exact names win and match case. Otherwise the first column in _columns order whose
            // name ends in "." plus the name is used, so "Id" finds "ReplayInfo.Id" when T has no
            // Id of its own.
            return _columns.FirstOrDefault(c => c.Name == name) ?? _columns.FirstOrDefault(c => c.Name.EndsWith("." + name, StringComparison.Ordinal));
        }

        private static Column[] FindKeyColumns()
        {
            // [Key] is looked up on each column's own property, so for a nested column it is the
            // attribute on the nested record's property that counts.
            var marked = _columns.Where(c => c.Property.IsDefined(typeof(KeyAttribute), true)).ToArray();
            if (marked.Length > 0)
            {
                return marked;
            }

            Func<string, Column> find = Find;
            if (find("Id") != null)
            {
                // For example, a T with Id, Number and AgentId is keyed on all three, and a T with
                // only Id is keyed on Id alone. Each name may resolve to a nested column through
                // Find.
                return new[] { find("Id"), find("Number"), find("AgentId") }.Where(c => c != null).ToArray();
            }

            if (find("AgentId") != null)
            {
                return new[] { find("AgentId") };
            }

            if (find("Name") != null)
            {
                return new[] { find("Name") };
            }

            return _columns;
        }

        private static bool IsSimple(Type type)
        {
            // Nullable types count as their underlying type, so int? is simple and gets an INTEGER
            // column.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) ||
                   type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                return "REAL";
            }

            if (type == typeof(string) || type == typeof(Guid))
            {
                return "TEXT";
            }

            // Everything else (bool, enums, char, integers, DateTime, DateTimeOffset and TimeSpan)
            // is INTEGER, matching the longs that ToDatabaseValue makes of them.
            return "INTEGER";
        }

        private static object ToDatabaseValue(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }

            if (value is Guid)
            {
                // Stored values and condition values both pass through here, so a Guid condition
                // compares against this same lower-case hyphenated text.
                return ((Guid)value).ToString("D");
            }

            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }

            if (value is DateTime)
            {
                // Local and Unspecified kinds are both taken as local time when converted. UTC
                // ticks sort in time order.
                return ((DateTime)value).ToUniversalTime().Ticks;
            }

            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).UtcTicks;
            }

            if (value is TimeSpan)
            {
                return ((TimeSpan)value).Ticks;
            }

            if (value is ulong)
            {
                // The value wraps around: values above long.MaxValue turn negative, so 2^63
                // becomes long.MinValue and orders below small values.
                return unchecked((long)(ulong)value);
            }

            if (value is char)
            {
                return (long)(char)value;
            }

            if (value is float || value is double || value is decimal)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }

            if (value is string)
            {
                return value;
            }

            if (value.GetType().IsPrimitive)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            // Any other type, such as a condition value of a custom type, is compared as its
            // ToString text.
            return value.ToString();
        }

        private static string Quote(string name)
        {
            // Embedded quotes are doubled, so a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// One filterable column: its SQL name, the property whose type sets the SQL type, and the
        /// getter that reads the value from a record.
        /// </summary>
        private sealed class Column
        {
            public Column(string name, PropertyInfo property, Func<object, object> get)
            {
                Name = name;
                Property = property;
                Get = get;
            }

            public string Name { get; private set; }

            public PropertyInfo Property { get; private set; }

            public Func<object, object> Get { get; private set; }
        }

        /// <summary>
        /// Holds a column name that stays unresolved until BuildWhere passes it to Find, together
        /// with the comparison and the raw value.
        /// </summary>
        internal sealed class Condition
        {
            public Condition(string column, Is comparison, object value)
            {
                Column = column;
                Comparison = comparison;
                Value = value;
            }

            public string Column { get; private set; }

            public Is Comparison { get; private set; }

            public object Value { get; private set; }
        }
    }
}
