using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// The configuration of the database storage: the connection, how long records are kept,
    /// and the timeouts of connecting.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/storage")]
    public class DatabaseStorageConfiguration
    {
        public static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DefaultRetentionPeriod = TimeSpan.FromDays(365);
        public static readonly TimeSpan DefaultRetrySetupConnectionPeriod = TimeSpan.FromMinutes(1);

        public DatabaseStorageConfiguration()
        {
            ConnectionSettings = new DatabaseServerConnectionSettings();
            ConnectionTimeout = DefaultConnectionTimeout;
            RetentionPeriod = DefaultRetentionPeriod;
            RetrySetupConnectionPeriod = DefaultRetrySetupConnectionPeriod;
        }

        [DataMember]
        public DatabaseServerConnectionSettings ConnectionSettings { get; set; }

        [DataMember]
        public TimeSpan ConnectionTimeout { get; set; }

        /// <summary>
        /// Records older than this are deleted.
        /// </summary>
        [DataMember]
        public TimeSpan RetentionPeriod { get; set; }

        [DataMember]
        public TimeSpan RetrySetupConnectionPeriod { get; set; }

        /// <summary>
        /// A copy whose connection settings are a copy too, so that changing it leaves this one as it is.
        /// </summary>
        public DatabaseStorageConfiguration Clone()
        {
            var clone = (DatabaseStorageConfiguration)MemberwiseClone();
            clone.ConnectionSettings = ConnectionSettings == null ? null : ConnectionSettings.Clone();
            return clone;
        }
    }
}
