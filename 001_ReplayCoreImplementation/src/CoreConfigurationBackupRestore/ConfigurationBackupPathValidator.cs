using System;
using System.Globalization;
using System.IO;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    /// <summary>
    /// A configuration backup location must name an existing folder, given by a full path, into which
    /// this Core can write.
    /// </summary>
    public class ConfigurationBackupPathValidator : ValidatorBase
    {
        private readonly ConfigurationBackupLocation _location;

        public ConfigurationBackupPathValidator(ConfigurationBackupLocation location)
        {
            _location = location;
        }

        public override void Validate()
        {
            if (_location == null || string.IsNullOrWhiteSpace(_location.Path))
            {
                throw new ArgumentException("The configuration backup location has no path.", "configurationBackupLocation");
            }

            if (!Path.IsPathRooted(_location.Path))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The configuration backup location '{0}' is not a full path.", _location.Path), "configurationBackupLocation");
            }

            if (!Directory.Exists(_location.Path))
            {
                throw new DirectoryNotFoundException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.DirectoryNotFound, _location.Path));
            }

            // Writing a probe file shows that the folder takes the backup; its error (access denied,
            // read-only medium) is what the caller is told.
            string probe = Path.Combine(_location.Path, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(probe, new byte[0]);
            File.Delete(probe);
        }
    }
}
