/*
 * Mounts, writable, the volume images holding a database's file, logs and system paths from a
 * recovery point, and rewrites those paths to physical paths on the mounted images. It also keeps
 * a list of which databases reference each mounted image. All mounting goes through a check-job
 * helper that the constructor builds and gives a folder-naming rule. Every public method takes the
 * same lock, so the list changes only under it. Dismounting a database drops its references and
 * dismounts their images; disposal logs any references still left, then disposes the helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.MailboxRestore
{
    public sealed class DatabaseMountService : IDatabaseMountService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentNameSelector _agentNameSelector;
        private readonly ICheckJobHelper _checkJobHelper;
        /// <summary>
        /// One entry per distinct volume image ID, each holding the databases mounted on it; read
        /// and changed only while _lock is held.
        /// </summary>
        private readonly List<MountedVolumeImage> _mountedVolumeImages = new List<MountedVolumeImage>();
        private readonly object _lock = new object();

        public DatabaseMountService(IAgentNameSelector agentNameSelector, ICheckJobHelperFactory checkJobHelperFactory)
        {
            _agentNameSelector = agentNameSelector;

            // Names each image's folder from the agent display name, with every character invalid
            // in file names replaced by '_', plus the image creation time formatted invariantly as
            // yyyy-MM-dd_HH-mm-ss; agent "a/b" gives "MR_a_b_" followed by that timestamp.
            Func<IVolumeImage, string> uniqueVolumeImageFolderNameProvider = volumeImage =>
                {
                    var illegalCharacters = Path.GetInvalidFileNameChars();
                    var agentName = illegalCharacters.Aggregate(_agentNameSelector.SelectAgentDisplayName(volumeImage.AgentId),
                        (current, invalidChar) => current.Replace(invalidChar, '_'));
                    var folderName = SafeFormatter.Format(CultureInfo.InvariantCulture, "MR_{0}_{1:yyyy-MM-dd_HH-mm-ss}",
                        agentName, volumeImage.UtcCreatedTimestamp);
                    return folderName;
                };
            _checkJobHelper = checkJobHelperFactory.Create(uniqueVolumeImageFolderNameProvider);
        }

        public void MountDatabaseVolumeImages(MrDatabase database, IRecoveryPoint recoveryPoint)
        {
            if (database == null)
                throw new ArgumentNullException("database");
            if (recoveryPoint == null)
                throw new ArgumentNullException("recoveryPoint");

            // The three mounts run in order and each overwrites its path with the physical path;
            // if a later one throws, the earlier paths stay rewritten and their references stay
            // recorded.
            lock (_lock)
            {
                database.DatabaseFilePath = MountInternal(recoveryPoint, database, database.DatabaseFilePath, database.DatabaseFileVolume);
                database.LogsPath = MountInternal(recoveryPoint, database, database.LogsPath, database.LogsVolume);
                database.SystemPath = MountInternal(recoveryPoint, database, database.SystemPath, database.SystemVolume);
            }
        }

        public void DismountDatabaseVolumeImages(MrDatabase database)
        {
            if (database == null)
                throw new ArgumentNullException("database");

            lock (_lock)
            {
                RemoveMountedDatabaseReferences(database);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_mountedVolumeImages != null)
                {
                    // Entries left here belong to databases that were mounted but never
                    // dismounted; they are only logged, not dismounted, and the list is not
                    // cleared.
                    if (_mountedVolumeImages.Any())
                    {
                        var formattedVolumeImages = new StringBuilder();
                        foreach (var mountedVolumeImage in _mountedVolumeImages)
                        {
                            formattedVolumeImages.AppendLine(SafeFormatter.Format(CultureInfo.InvariantCulture,
                                "Volume '{0}' has following database references:", mountedVolumeImage.VolumeImage.VolumeName));
                            foreach (var database in mountedVolumeImage.DatabaseReferences)
                            {
                                formattedVolumeImages.AppendLine(SafeFormatter.Format(CultureInfo.InvariantCulture,
                                        "Exchange database ID: '{0}', path: '{1}'.",
                                        database.Id,
                                        database.DatabaseFilePath));
                            }
                        }
                        _logger.Error("The mounted databases collection is not empty.\n{0}", formattedVolumeImages.ToString());
                    }
                }
                if (_checkJobHelper != null)
                {
                    _checkJobHelper.Dispose();
                }
            }
        }

        private string MountInternal(IRecoveryPoint recoveryPoint, MrDatabase database, string path,
            Common.Contracts.Metadata.Storage.VolumeName volume)
        {
            // The reference is recorded before the path is translated, so an image that mounted is
            // tracked for dismounting even if the translation throws.
            var volumeImage = _checkJobHelper.GetVolumeImageFromPathOrVolumeName(recoveryPoint, path, volume);
            _checkJobHelper.MountVolumeImage(volumeImage, mountWritable: true);
            AddMountedDatabaseReference(database, volumeImage);

            return _checkJobHelper.GetPhysicalPathFromPathOnMountedVolumeImage(volumeImage, path);
        }

        private void AddMountedDatabaseReference(MrDatabase database, IVolumeImage volumeImage)
        {
            // Images are matched by ID with no duplicate check, so a database whose file, logs and
            // system paths share one volume is added to that entry once per path.
            var mountedVolumeImage = _mountedVolumeImages.FirstOrDefault(x => x.VolumeImage.Id == volumeImage.Id);
            if (mountedVolumeImage == null)
            {
                mountedVolumeImage = new MountedVolumeImage(volumeImage, database);
                _mountedVolumeImages.Add(mountedVolumeImage);
            }
            else
            {
                mountedVolumeImage.DatabaseReferences.Add(database);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This is intentional. We need to catch all possible exceptions here.")]
        private void RemoveMountedDatabaseReferences(MrDatabase database)
        {
            // Each reference whose database ID matches causes one dismount call for its image, so
            // an image listed twice for this database is dismounted twice.
            for (int mountedVolumeImageIndex = 0; mountedVolumeImageIndex < _mountedVolumeImages.Count; mountedVolumeImageIndex++)
            {
                var mountedVolumeImage = _mountedVolumeImages[mountedVolumeImageIndex];
                for (int databaseReferenceIndex = 0; databaseReferenceIndex < mountedVolumeImage.DatabaseReferences.Count; databaseReferenceIndex++)
                {
                    var databaseReference = mountedVolumeImage.DatabaseReferences[databaseReferenceIndex];
                    if (databaseReference.Id == database.Id)
                    {
                        try
                        {
                            _checkJobHelper.DismountVolumeImage(mountedVolumeImage.VolumeImage);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException(ex, "Could not dismount volume image '{0}' for database '{1}' (database ID: '{2}').",
                                    mountedVolumeImage.VolumeImage.DisplayName, database.DisplayName, database.Id);
                        }
                        mountedVolumeImage.DatabaseReferences.RemoveAt(databaseReferenceIndex);
                        // Stepping the index back after RemoveAt keeps the reference that shifted
                        // into this slot from being skipped; the same applies to images below.
                        databaseReferenceIndex--;
                    }
                }

                if (mountedVolumeImage.DatabaseReferences.Count == 0)
                {
                    _mountedVolumeImages.RemoveAt(mountedVolumeImageIndex);
                    mountedVolumeImageIndex--;
                }
            }
        }

        /// <summary>
        /// Pairs a mounted image with the databases using it; an entry always starts with exactly
        /// one reference.
        /// </summary>
        private class MountedVolumeImage
        {
            public MountedVolumeImage(IVolumeImage volumeImage, MrDatabase databaseReference)
            {
                VolumeImage = volumeImage;
                DatabaseReferences = new List<MrDatabase>();
                DatabaseReferences.Add(databaseReference);
            }

            public IVolumeImage VolumeImage { get; private set; }
            public List<MrDatabase> DatabaseReferences { get; private set; }
        }
    }
}
