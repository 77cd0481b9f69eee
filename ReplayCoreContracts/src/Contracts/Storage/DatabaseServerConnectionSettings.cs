/*
 * Holds the host, port, database name, credentials and pool limits of a database connection, with
 * defaults set in the constructor. Clone makes a shallow copy, which is enough because every
 * member is a string or an int. Equals compares all eight settings, ignoring case only for the
 * host name. GetHashCode mixes only the host, port and database name, lower-casing the host so
 * that host names differing only in case hash alike.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// Where the core's MongoDB database is and how to log in to it.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/storage")]
    public class DatabaseServerConnectionSettings : IEquatable<DatabaseServerConnectionSettings>
    {
        public const string DefaultHostName = "localhost";
        public const int DefaultPort = 27017;
        /// <summary>
        /// With these defaults the pool runs from 0 up to 100 connections.
        /// </summary>
        public const int DefaultMinConnectionPoolSize = 0;
        public const int DefaultMaxConnectionPoolSize = 100;

        /// <summary>
        /// The defaults apply only when this constructor runs; DataContractSerializer does not run
        /// constructors, so a received instance that lacks a member gets null or zero for it.
        /// </summary>
        public DatabaseServerConnectionSettings()
        {
            HostName = DefaultHostName;
            Port = DefaultPort;
            MinConnectionPoolSize = DefaultMinConnectionPoolSize;
            MaxConnectionPoolSize = DefaultMaxConnectionPoolSize;
        }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// The database the user is defined in; empty means the database being used.
        /// </summary>
        [DataMember]
        public string AuthenticationDatabaseName { get; set; }

        [DataMember]
        public int MinConnectionPoolSize { get; set; }

        [DataMember]
        public int MaxConnectionPoolSize { get; set; }

        /// <summary>
        /// A copy of these settings.
        /// </summary>
        public DatabaseServerConnectionSettings Clone()
        {
            // MemberwiseClone copies the string references, and strings are immutable, so setting
            // a property on the copy never changes this instance.
            return (DatabaseServerConnectionSettings)MemberwiseClone();
        }

        public bool Equals(DatabaseServerConnectionSettings other)
        {
            // Example: hosts LOCALHOST and localhost are equal, but the other strings compare
            // ordinally, so two nulls match while null and an empty string do not.
            return other != null &&
                   string.Equals(HostName, other.HostName, StringComparison.OrdinalIgnoreCase) &&
                   Port == other.Port &&
                   string.Equals(DatabaseName, other.DatabaseName, StringComparison.Ordinal) &&
                   string.Equals(UserName, other.UserName, StringComparison.Ordinal) &&
                   string.Equals(Password, other.Password, StringComparison.Ordinal) &&
                   string.Equals(AuthenticationDatabaseName, other.AuthenticationDatabaseName, StringComparison.Ordinal) &&
                   MinConnectionPoolSize == other.MinConnectionPoolSize &&
                   MaxConnectionPoolSize == other.MaxConnectionPoolSize;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DatabaseServerConnectionSettings);
        }

        public override int GetHashCode()
        {
            // Example: host localhost, port 27017 and a null database give the hash of "localhost"
            // XOR 27017 XOR the hash of the empty string. Settings that differ only in user,
            // password or pool size share a hash but are not equal.
            return (HostName ?? string.Empty).ToLowerInvariant().GetHashCode() ^ Port ^ (DatabaseName ?? string.Empty).GetHashCode();
        }
    }
}
