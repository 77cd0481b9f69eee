/*
 * Lays a configuration backup out as a folder. The root holds the backup info file, and each
 * service gets a child container in services/<type name> with configuration.xml and an entries
 * subfolder of named objects. A container from Create writes into a temporary folder, which Commit
 * copies to the target and Dispose deletes. A container from Open writes straight into the
 * existing folder. Child containers carry no info and no commit target, so their Commit and
 * Dispose do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Implementation.Configuration
{
    /// <summary>
    /// A backup of the services' configuration kept in a folder: a folder per service with its
    /// configuration and its data entries.
    /// </summary>
    public sealed class ServicesConfigurationBackupContainer : IServicesConfigurationBackupContainer
    {
        private const string BackupInfoName = "backup";
        private const string ConfigurationName = "configuration";
        private const string ServicesFolderName = "services";
        private const string EntriesFolderName = "entries";

        private readonly string _folder;
        private readonly string _commitTarget;
        private readonly bool _isRoot;
        private readonly ConfigurationService _settings;
        private readonly ConfigurationService _entries;
        private BackupInfo _info;

        private ServicesConfigurationBackupContainer(string folder, string commitTarget, bool isRoot)
        {
            _folder = folder;
            _commitTarget = commitTarget;
            _isRoot = isRoot;
            _settings = new ConfigurationService(folder);
            _entries = new ConfigurationService(Path.Combine(folder, EntriesFolderName));
            // Only a root reads the info file; a child starts with empty info that is never saved.
            _info = isRoot && File.Exists(Path.Combine(folder, BackupFileName)) ? SettingsSerializer.Read<BackupInfo>(Path.Combine(folder, BackupFileName)) : new BackupInfo();
        }

        /// <summary>
        /// The file of a backup that holds its version and time, by which a folder is known to hold a backup: the Core
        /// names it (CoreBackupRestoreService), as the file its checks and restores look for.
        /// </summary>
        public static string BackupFileName { get; set; } = BackupInfoName + ".xml";

        public string BackupVersion
        {
            get { return _info.Version; }
            set { _info.Version = value; }
        }

        public DateTime BackupTimestamp
        {
            get { return _info.Timestamp; }
            set { _info.Timestamp = value; }
        }

        /// <summary>
        /// Opens the backup stored in the folder; what is written goes to it at once.
        /// </summary>
        public static ServicesConfigurationBackupContainer Open(string folder)
        {
            // Open never creates a folder: a missing one throws rather than yielding an empty
            // backup.
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "There is no configuration backup in '{0}'.", folder));
            }

            return new ServicesConfigurationBackupContainer(folder, null, true);
        }

        /// <summary>
        /// Starts an empty backup in a temporary folder, copied to the target folder on Commit.
        /// </summary>
        public static ServicesConfigurationBackupContainer Create(string targetFolder)
        {
            // A new GUID-named folder in the temp path keeps concurrent backups apart.
            var temporaryFolder = Path.Combine(Path.GetTempPath(), "configuration-backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryFolder);
            return new ServicesConfigurationBackupContainer(temporaryFolder, targetFolder, true);
        }

        public IServicesConfigurationBackupContainer GetContainerForService(Type serviceType)
        {
            var nameAttribute = (BackupConfigurationNameAttribute)Attribute.GetCustomAttribute(serviceType, typeof(BackupConfigurationNameAttribute));
            // With BackupConfigurationNameAttribute a service stores its backup under another
            // type's full name, so service types naming the same type share one folder.
            var name = (nameAttribute == null ? serviceType : nameAttribute.ServiceType).FullName;
            return new ServicesConfigurationBackupContainer(Path.Combine(_folder, ServicesFolderName, name), null, false);
        }

        public void WriteConfiguration<T>(T configuration)
        {
            _settings.WriteSingleSetting(ConfigurationName, configuration);
        }

        /// <summary>
        /// A missing configuration gives default(T), which is null for reference types, while
        /// ReadObject gives a new instance where T allows one.
        /// </summary>
        public T ReadConfiguration<T>()
        {
            return _settings.ReadSingleSettingOrDefault<T>(ConfigurationName);
        }

        public void WriteObject<T>(T value, string name)
        {
            _entries.WriteSingleSetting(name, value);
        }

        public T ReadObject<T>(string name)
        {
            return _entries.ReadSingleSetting<T>(name);
        }

        public IEnumerable<string> GetDataEntries()
        {
            return _entries.GetSubkeyNames();
        }

        public void Commit()
        {
            if (!_isRoot)
            {
                return;
            }

            // The info file is written only here, so a folder from Create becomes a recognisable
            // backup at the target only after Commit.
            SettingsSerializer.Write(Path.Combine(_folder, BackupFileName), _info);
            if (_commitTarget != null)
            {
                // Files are copied over whatever is in the target, and files already there that
                // the backup lacks are kept.
                CopyFolder(_folder, _commitTarget);
            }
        }

        public void WriteTo(ConfigurationBackupLocation location)
        {
            // Unlike Commit, this writes the info and copies the folder even for a child container
            // or an opened backup.
            SettingsSerializer.Write(Path.Combine(_folder, BackupFileName), _info);
            CopyFolder(_folder, location.Path);
        }

        public void Dispose()
        {
            // Only a container from Create deletes its folder, whether committed or not; an opened
            // backup's folder is left in place.
            if (_commitTarget != null && Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                // Recurses into subfolders so that services and entries are copied too.
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        [DataContract]
        private sealed class BackupInfo
        {
            [DataMember]
            public string Version { get; set; }

            [DataMember]
            public DateTime Timestamp { get; set; }
        }
    }
}
