/*
 * Stores each setting as a data contract XML file named after its escaped name, so a folder acts
 * as a namespace and its subfolders as child namespaces. Reads and writes go through
 * SettingsSerializer under one lock shared by every instance in the process. The empty name stands
 * for the namespace itself and is handled by reflection over the type's data members. Reader
 * forwards straight to the service, while Writer queues its changes and applies them in order on
 * CommitChanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Implementation.Configuration
{
    /// <summary>
    /// Keeps each setting as an XML file in a folder; a child namespace is a subfolder.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private const string SettingExtension = ".xml";
        /// <summary>
        /// Static, so instances opened on the same or on nested folders never touch files at the
        /// same time; Monitor is reentrant, so CommitChanges can hold it while each write takes it
        /// again.
        /// </summary>
        private static readonly object Sync = new object();

        private readonly string _folder;

        public ConfigurationService(string folder)
        {
            _folder = folder;
        }

        public string Folder
        {
            get { return _folder; }
        }

        public IConfigurationService OpenChildNamespace(string name)
        {
            // The child folder is only a path here and is created on its first write.
            return new ConfigurationService(Path.Combine(_folder, EscapeName(name)));
        }

        public T ReadSingleSetting<T>(string name)
        {
            T value;
            // A missing setting becomes a new instance when T is a value type or has a
            // parameterless constructor, such as an empty list; otherwise it stays null.
            if (!TryReadSingleSetting(name, out value) && (typeof(T).IsValueType || typeof(T).GetConstructor(Type.EmptyTypes) != null))
            {
                value = Activator.CreateInstance<T>();
            }

            return value;
        }

        public bool TryReadSingleSetting<T>(string name, out T value)
        {
            if (name.Length == 0)
            {
                // The empty name reads each data member from its own file, through TryReadMembers.
                return TryReadMembers(out value);
            }

            var path = GetSettingPath(name);
            lock (Sync)
            {
                if (!File.Exists(path))
                {
                    value = default(T);
                    return false;
                }

                value = SettingsSerializer.Read<T>(path);
                return true;
            }
        }

        public T ReadSingleSettingOrDefault<T>(string name)
        {
            T value;
            return TryReadSingleSetting(name, out value) ? value : default(T);
        }

        public T ReadSingleSettingOrDefault<T>(string name, Func<T> defaultValueFactory)
        {
            T value;
            return TryReadSingleSetting(name, out value) ? value : defaultValueFactory();
        }

        public void WriteSingleSetting<T>(string name, T value)
        {
            if (name.Length == 0)
            {
                // Each data member property is written as its own setting by invoking
                // WriteSingleSetting closed over the property's type, so a read with the empty
                // name finds them again.
                GetDataMembers(typeof(T)).ToList().ForEach(x => GenericWrite.MakeGenericMethod(x.Key.PropertyType).Invoke(this, new[] { x.Value, x.Key.GetValue(value, null) }));
                return;
            }

            lock (Sync)
            {
                var path = GetSettingPath(name);
                // Creates the folders of a nested name such as "a/b" before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                SettingsSerializer.Write(path, value);
            }
        }

        /// <summary>
        /// The empty name names the namespace itself, as a registry key's default value does: an object read or written
        /// under it keeps each of its data members as the setting of the member's name (LoggingService reads its
        /// configuration so, and writes the log target settings under their own name).
        /// </summary>
        private bool TryReadMembers<T>(out T value)
        {
            // An instance is created even when no member file exists, so T needs a parameterless
            // constructor here; the result is true if at least one member was found, and members
            // without a file keep their initial values.
            value = Activator.CreateInstance<T>();
            var found = false;
            foreach (var member in GetDataMembers(typeof(T)))
            {
                var arguments = new object[] { member.Value, null };
                if ((bool)GenericTryRead.MakeGenericMethod(member.Key.PropertyType).Invoke(this, arguments))
                {
                    member.Key.SetValue(value, arguments[1], null);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Each name matches exactly one method, so GetMethod finds it without overload resolution;
        /// the open generic is then closed per member type.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GenericTryRead = typeof(ConfigurationService).GetMethod(nameof(TryReadSingleSetting));
        private static readonly System.Reflection.MethodInfo GenericWrite = typeof(ConfigurationService).GetMethod(nameof(WriteSingleSetting));

        private static IEnumerable<KeyValuePair<System.Reflection.PropertyInfo, string>> GetDataMembers(Type type)
        {
            // Only properties marked [DataMember] take part, under the DataMember's Name when it
            // is set and the property name otherwise.
            return from property in type.GetProperties()
                   let member = (System.Runtime.Serialization.DataMemberAttribute)Attribute.GetCustomAttribute(property, typeof(System.Runtime.Serialization.DataMemberAttribute))
                   where member != null
                   select new KeyValuePair<System.Reflection.PropertyInfo, string>(property, member.Name ?? property.Name);
        }

        public void DeleteSingleSetting(string name)
        {
            lock (Sync)
            {
                var path = GetSettingPath(name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        public IEnumerable<string> GetSubkeyNames()
        {
            lock (Sync)
            {
                if (!Directory.Exists(_folder))
                {
                    return new string[0];
                }

                // Lists only setting files, not child namespaces, unescaped and in ordinal order;
                // for example "a%20b.xml" is returned as "a b".
                return Directory.GetFiles(_folder, "*" + SettingExtension)
                    .Select(x => UnescapeName(Path.GetFileNameWithoutExtension(x)))
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();
            }
        }

        public IConfigurationReader GetReader()
        {
            return new Reader(this);
        }

        public IConfigurationWriter GetWriter()
        {
            return new Writer(this);
        }

        /// <summary>
        /// A name made with Path.Combine (namespace, name) names a setting of that child namespace, as a registry key path does.
        /// </summary>
        private string GetSettingPath(string name)
        {
            // For example, "logs/file" splits into the folder part logs and the setting file,
            // giving <folder>/logs/file.xml; a name with no separator is a file directly in the
            // folder.
            var parts = name.Split('\\', '/');
            var folder = parts.Take(parts.Length - 1).Aggregate(_folder, (path, part) => Path.Combine(path, EscapeName(part)));
            return Path.Combine(folder, EscapeName(parts[parts.Length - 1]) + SettingExtension);
        }

        /// <summary>
        /// Keeps a name usable as a file name: characters other than letters, digits, '-', '_' and '.' become %XX.
        /// </summary>
        private static string EscapeName(string name)
        {
            var builder = new StringBuilder(name.Length);
            foreach (var character in name)
            {
                // A dot is kept only after the first character, so a leading dot is escaped and
                // ".." becomes "%2E.", which cannot name a parent folder.
                if (char.IsLetterOrDigit(character) || character == '-' || character == '_' || (character == '.' && builder.Length > 0))
                {
                    builder.Append(character);
                }
                else
                {
                    // Each UTF-8 byte is escaped: a space becomes %20 and '€' becomes %E2%82%AC,
                    // while letters outside ASCII are kept as they are.
                    foreach (var b in Encoding.UTF8.GetBytes(new[] { character }))
                    {
                        builder.Append('%').Append(b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }

            return builder.ToString();
        }

        private static string UnescapeName(string name)
        {
            // Uri.UnescapeDataString reverses the %XX sequences that EscapeName writes.
            return Uri.UnescapeDataString(name);
        }

        private sealed class Reader : IConfigurationReader
        {
            private readonly ConfigurationService _service;

            public Reader(ConfigurationService service)
            {
                _service = service;
            }

            public T ReadSetting<T>(string name)
            {
                return _service.ReadSingleSetting<T>(name);
            }

            public bool TryReadSetting<T>(string name, out T value)
            {
                return _service.TryReadSingleSetting(name, out value);
            }

            public IDictionary<string, T> ReadAllSettings<T>()
            {
                // Reads every setting listed by GetSubkeyNames as T, keyed by its unescaped name.
                return _service.GetSubkeyNames().ToDictionary(x => x, ReadSetting<T>);
            }

            public void Dispose()
            {
            }
        }

        private sealed class Writer : IConfigurationWriter
        {
            private readonly ConfigurationService _service;
            /// <summary>
            /// Queued closures; nothing touches the disk until CommitChanges runs.
            /// </summary>
            private readonly List<Action> _changes = new List<Action>();

            public Writer(ConfigurationService service)
            {
                _service = service;
            }

            public void WriteSetting<T>(string name, T value)
            {
                // The value is captured, not copied, so changes made to a reference-type value
                // before the commit are what gets written.
                _changes.Add(() => _service.WriteSingleSetting(name, value));
            }

            public void DeleteSetting(string name)
            {
                _changes.Add(() => _service.DeleteSingleSetting(name));
            }

            public void CommitChanges()
            {
                lock (Sync)
                {
                    // Changes run in the order they were queued; if one throws, the earlier ones
                    // stay written and the list is not cleared.
                    _changes.ForEach(x => x());
                    _changes.Clear();
                }
            }

            public void Dispose()
            {
                // Disposing without CommitChanges drops the queued changes.
                _changes.Clear();
            }
        }
    }
}
