using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Bmr;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent
{
    /// <summary>
    /// Helper for RASR content provisioning
    /// </summary>
    /// <seealso cref="Replay.Core.Contracts.Appliance.VirtualDiskContent.IRasrContentHelper" />
    public class RasrContentHelper : IRasrContentHelper
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// These are file name suffixes, matched case-insensitively, and apply only inside folder
        /// items such as bmr. Top-level .obnoria items like install.obnoria are listed explicitly and are
        /// not affected.
        /// </summary>
        private static readonly Collection<string> FilesToSkip = new Collection<string> { ".obnoria", ".log" };

        private static readonly Collection<string> FoldersToSkip = new Collection<string> { "log" };

        // Only files with paths provided in details will be copied. Paths won't take into account folder structure of underlying partitions.
        // Lazy is needed to properly localize data
        private static readonly Lazy<Collection<BmrItemToCopy>> BaseContentToCopy = new Lazy<Collection<BmrItemToCopy>>(() => new Collection<BmrItemToCopy>
        {
            new BmrItemToCopy
            (
                ApplianceLocalization.BootManagerName,
                "bootmgr",
                false,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo("bootmgr", false, 1),
                }
            ),
            new BmrItemToCopy
            (
                ApplianceLocalization.SystemDeploymentImageFileName,
                Path.Combine("boot", "boot.sdi"),
                false,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo(Path.Combine("recovery", "windowsre", "boot.sdi"), false, 1),
                    new BmrSourceFileInfo(Path.Combine("windows", "system32", "boot.sdi"), true, 2),
                }
            ),
            new BmrItemToCopy
            (
                ApplianceLocalization.OperatingSystemBootImageFileName,
                Path.Combine("boot", "boot.obnoria"),
                false,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo(Path.Combine("recovery", "windowsre", "winre.obnoria"), false, 1),
                    new BmrSourceFileInfo(Path.Combine("boot", "boot.obnoria"), false, 2),
                }
            ),
            new BmrItemToCopy
            (
                ApplianceLocalization.WindowsOperatingSystemImageFileName,
                "install.obnoria",
                false,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo("install.obnoria", false, 1),
                }
            ),
            new BmrItemToCopy
            (
                ApplianceLocalization.RecoveryImageFileName,
                "recovery.obnoria",
                false,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo("recovery.obnoria", false, 1),
                    new BmrSourceFileInfo(Path.Combine("Torritix_OEM", "BMR", "recovery.obnoria"), true, 2),
                    new BmrSourceFileInfo(Path.Combine("TORRITIX","BMR", "recovery.obnoria"), true, 3),
                }
            ),
            new BmrItemToCopy
            (
                ApplianceLocalization.BmrFolderName,
                "bmr",
                true,
                new Collection<BmrSourceFileInfo>
                {
                    new BmrSourceFileInfo("BMR", false, 1),
                    new BmrSourceFileInfo(Path.Combine("Torritix_OEM", "BMR"), true, 2),
                }
            ),
        });

        /// <summary>
        /// This path is relative. It is combined with the recovery mount point, or with the
        /// Torritix_OEM folder on the system root.
        /// </summary>
        private const string BmrContentCheckListFileName = @"BMR\BMRContentCheckList.txt";

        private const string TemporaryAccessPathFolder = @"AppRecovery\Appliance\AccessPaths";

        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="RasrContentHelper" /> class.
        /// </summary>
        /// <param name="msftStorageObjectsProviderFactory">The MSFT storage objects provider factory.</param>
        public RasrContentHelper(IMsftStorageObjectsProviderFactory msftStorageObjectsProviderFactory)
        {
            // The provider is resolved once here and reused for every partition lookup made by
            // this instance.
            _msftStorageObjectsProvider = msftStorageObjectsProviderFactory.GetMsftStorageObjectsProvider();
        }

        /// <summary>
        /// Finds the recovery partition.
        /// </summary>
        /// <returns></returns>
        public IMsftPartition FindRecoveryPartition()
        {
            var onlinePartitions = _msftStorageObjectsProvider.GetAllPartitions().Where(p => p.IsOnline);
            foreach (var partition in onlinePartitions)
            {
                var volume = partition.GetVolume();
                // Partitions without a volume or without a label cannot match and are skipped.
                if (volume == null) continue;

                var partitionLabel = volume.FileSystemLabel;
                if (string.IsNullOrEmpty(partitionLabel)) continue;

                // Only the volume label is checked, case-insensitively. The first online partition
                // with the label RECOVERY is returned, and any other partition with the same label
                // is ignored.
                if (string.Equals(partitionLabel, "RECOVERY", StringComparison.OrdinalIgnoreCase))
                {
                    return partition;
                }
            }

            // Null means no online partition carries the label. Callers have to handle this rather
            // than expect an exception.
            return null;
        }

        /// <summary>
        /// Performs the partition action with mount point.
        /// </summary>
        /// <param name="partition">The partition.</param>
        /// <param name="actionWithPartition">The action with partition.</param>
        /// <exception cref="System.IO.IOException">I/O error occurs</exception>
        /// <exception cref="System.ArgumentException">
        /// The content of the access paths string array is not valid.
        /// </exception>
        public void PerformPartitionActionWithMountPoint(IMsftPartition partition, Action<string> actionWithPartition)
        {
            string tempPath;
            string mountPoint = Guid.NewGuid().ToString();
            // Temporary mount folders live under the machine-wide application data folder, in a
            // fresh GUID-named subfolder each time.
            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            tempPath = Path.Combine(commonApplicationData, TemporaryAccessPathFolder, mountPoint);

            // A new GUID is drawn until the folder does not exist yet. This keeps the access path
            // from landing on a folder left behind by an earlier run that failed to clean up.
            while (Directory.Exists(tempPath))
            {
                mountPoint = Guid.NewGuid().ToString();
                tempPath = Path.Combine(commonApplicationData, TemporaryAccessPathFolder, mountPoint);
            }

            Directory.CreateDirectory(tempPath);
            partition.AddAccessPath(tempPath);

            Logger.Trace("Assigned a temporary mount point: {0} for partition: {1} on disk {2}",
                tempPath, partition.PartitionNumber, partition.Disk.DiskNumber);

            try
            {
                // The mount path is valid only during this call. The access path and folder are
                // removed afterwards even when the action throws, so callers must not keep the
                // path.
                actionWithPartition.Invoke(tempPath);
            }
            finally
            {
                // The access path is removed before the folder is deleted. Directory.Delete
                // without recursion fails on a non-empty folder, and a folder still holding a
                // mount is not empty. If either call throws here, it replaces any exception raised
                // by the action.
                partition.RemoveAccessPath(tempPath);
                Directory.Delete(tempPath);

                Logger.Trace("Removed a temporary mount point: {0} for partition: {1} on disk {2}",
                    tempPath, partition.PartitionNumber, partition.Disk.DiskNumber);
            }
        }

        /// <summary>
        /// Calculates the content to copy.
        /// </summary>
        /// <param name="targetMountPoint">The target mount point - there will be a written content.</param>
        /// <param name="recoveryMountPoint">The recovery partition mount point.</param>
        /// <returns></returns>
        public IDictionary<string, string> CalculateContentToCopy(string targetMountPoint, string recoveryMountPoint)
        {
            // The system partition root is taken from the Windows system directory, for example
            // "C:\".
            string systemAccessPath = Path.GetPathRoot(Environment.SystemDirectory);
            Dictionary<string, string> filesToCopy = new Dictionary<string, string>();

            CalculateContentToCopy(filesToCopy, targetMountPoint, systemAccessPath, recoveryMountPoint);

            return filesToCopy;
        }

        /// <summary>
        /// Calculates the size of the files to copy. This method can take a while as it uses <see cref="System.IO.FileInfo"/> class.
        /// </summary>
        /// <param name="filesToCopy">The files to copy.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">File path is empty or filename is not a valid file name.</exception>
        /// <exception cref="System.ArgumentNullException">File path is a null reference.</exception>
        /// <exception cref="System.NotSupportedException">File path refers to a nonfile device.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The caller does not have the required permission.</exception>
        /// <exception cref="System.IO.FileNotFoundException">The file path does not exist.</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The specified path is invalid, such as being on an unmapped drive.</exception>
        /// <exception cref="System.IO.IOException">The file is already open.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">path contains a colon (:) that is not part of a volume identifier (for example, "c:\").</exception>
        /// <exception cref="System.ArgumentException">path contains one or more of the invalid characters defined in GetInvalidPathChars().</exception>
        public ulong CalculateSizeToCopy(IEnumerable<string> filesToCopy)
        {
            ulong totalSize = 0;

            foreach (string fileName in filesToCopy)
            {
                var srcFile = new FileInfo(fileName);
                // The cast is safe because FileInfo.Length is never negative. A missing file
                // throws FileNotFoundException instead of adding zero, and an empty input returns
                // 0.
                totalSize += (ulong)srcFile.Length;
            }

            return totalSize;
        }

        /// <summary>
        /// Returns content missing on the recovery partition
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.IO.IOException">I/O error occurs</exception>
        /// <exception cref="System.ArgumentException">
        /// The content of the access paths string array is not valid.
        /// </exception>
        public IEnumerable<BmrContent> GetAbsentBmrContent()
        {
            // check if recovery partition exists
            var recoveryPartition = FindRecoveryPartition();
            if (recoveryPartition == null)
            {
                // With no recovery partition, every base item is reported absent without touching
                // any disk. The result is a lazily evaluated query, not a list.
                return BaseContentToCopy.Value
                    .Select(c => new BmrContent
                    {
                        IsPresent = false,
                        SourceFileName = c.Name
                    });
            }

            string systemAccessPath = Path.GetPathRoot(Environment.SystemDirectory);
            var absentBmrContent = new List<BmrContent>();
            PerformPartitionActionWithMountPoint(recoveryPartition, recoveryAccessPath =>
            {
                // first step - check for default files
                foreach (var itemToCopy in BaseContentToCopy.Value)
                {
                    // An item counts as absent only when none of its candidate sources exist. One
                    // match anywhere in the list, on either partition, is enough to count it as
                    // present.
                    if (itemToCopy.SourceFiles.All(x => !CheckFileOrFolderExists(x.SourcePath,
                        x.IsLocatedOnSystemPartition, itemToCopy.IsFolder, systemAccessPath, recoveryAccessPath)))
                    {
                        absentBmrContent.Add(new BmrContent
                        {
                            IsPresent = false,
                            SourceFileName = itemToCopy.Name
                        });
                    }
                }

                // if all BMR content is absent then return
                if (absentBmrContent.Count >= BaseContentToCopy.Value.Count) return;

                // Second step - find BMR Content Check-list file and check if all files exists
                string listFilePath = null;
                bool isListFileOnSystem = false;
                // The recovery partition copy of the check list is preferred. The system partition
                // copy under Torritix_OEM is used only when the recovery one is missing.
                if (CheckFileOrFolderExists(BmrContentCheckListFileName, false, false, null, recoveryAccessPath))
                {
                    listFilePath = Path.Combine(recoveryAccessPath, BmrContentCheckListFileName);
                }
                else if (CheckFileOrFolderExists(Path.Combine("Torritix_OEM", BmrContentCheckListFileName), true, false,
                    systemAccessPath, null))
                {
                    listFilePath = Path.Combine(systemAccessPath, "Torritix_OEM", BmrContentCheckListFileName);
                    isListFileOnSystem = true;
                }

                // if no check list file then return
                if (string.IsNullOrEmpty(listFilePath)) return;

                // Open the file to read from and find if all files are exists.
                using (StreamReader sr = File.OpenText(listFilePath))
                {
                    while (!sr.EndOfStream)
                    {
                        string l = sr.ReadLine();
                        // Blank lines are skipped, so trailing or empty lines in the list never
                        // report the bare BMR folder as missing.
                        if (string.IsNullOrEmpty(l)) continue;

                        // Every listed entry is resolved under a BMR folder. When the list came
                        // from the system partition, the base is the Torritix_OEM folder on the
                        // system root, matching where that list was found. Otherwise the base is
                        // the recovery mount point.
                        string fileToCheck = Path.Combine("BMR", l);
                        if (!CheckFileOrFolderExists(fileToCheck, isListFileOnSystem, false,
                            Path.Combine(systemAccessPath, "Torritix_OEM"), recoveryAccessPath))
                        {
                            absentBmrContent.Add(new BmrContent
                            {
                                IsPresent = false,
                                SourceFileName = fileToCheck
                            });
                        }
                    }
                }
            });

            return absentBmrContent;
        }

        /// <summary>
        /// Calculates the content to copy.
        /// </summary>
        /// <param name="filesToCopy">The dictionary with full source path to file as a key and relative path inside RASR as a value.</param>
        /// <param name="rasrMountPoint">The ARASR mount point - there will be a written content.</param>
        /// <param name="systemMountPoint">The system mount point.</param>
        /// <param name="recoveryMountPoint">The recovery partition mount point.</param>
        /// <exception cref="System.InvalidOperationException">
        /// Required file neither on the system partition neither on recovery
        /// </exception>
        /// <exception cref="System.ArgumentException">The path contains a character that is not valid. Path specified is empty string.</exception>
        /// <exception cref="System.ArgumentNullException">The path is a null reference.</exception>
        /// <exception cref="System.NotSupportedException">The path refers to a wrong device.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The caller does not have the required permission.</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">Source directory not found</exception>
        /// <exception cref="System.IO.IOException">The file or directory specified by path is a file, or the network name is not known.</exception>
        private static void CalculateContentToCopy(IDictionary<string, string> filesToCopy,
            string rasrMountPoint, string systemMountPoint, string recoveryMountPoint)
        {
            Logger.Debug("Calculating the content to copy");

            foreach (var itemToCopy in BaseContentToCopy.Value)
            {
                // Candidate sources are tried in their list order, and the first one that exists
                // wins. For example, boot.sdi is taken from the recovery partition's windowsre
                // folder before the system partition's system32 copy.
                var existedItem = GetExistedSourceItem(itemToCopy.SourceFiles, itemToCopy.IsFolder, systemMountPoint,
                    recoveryMountPoint);
                if (existedItem == null)
                {
                    var message = SafeFormatter.Format(ApplianceLocalization.Culture, 
                        ApplianceLocalization.BmrItemForCopyNotFoundError, itemToCopy.Name);
                    // Every base item is required. One missing item aborts the whole calculation,
                    // and the dictionary is left partly filled.
                    throw new InvalidOperationException(message);
                }

                Logger.Debug("Adding {0} to the list of items to copy", itemToCopy.Name);
                string sourceItemFullPath = GetFullPathForSourceItem(existedItem, systemMountPoint, recoveryMountPoint);
                string targetFullPath = Path.Combine(rasrMountPoint, itemToCopy.TargetPath);
                if (itemToCopy.IsFolder)
                {
                    AddFilesToCopyForFolder(filesToCopy, sourceItemFullPath, targetFullPath,
                        FilesToSkip, FoldersToSkip);
                }
                else
                {
                    AddFileToCopy(filesToCopy, sourceItemFullPath, targetFullPath);
                }
            }
        }

        /// <summary>
        /// Adds the files from specified directory to the copy files list.
        /// </summary>
        /// <param name="filesToCopy">The dictionary with full source path to file as a key and relative path inside RASR as a value.</param>
        /// <param name="sourceDirName">Name of the source dir.</param>
        /// <param name="destinationDirName">Name of the destination dir.</param>
        /// <param name="skipFiles">List of files to skip</param>
        /// <param name="skipFolders">List of folders to skip</param>
        /// <param name="overwrite">if set to <c>true</c> then overwrite targetFile parameter.</param>
        /// <exception cref="System.IO.DirectoryNotFoundException">Source directory not found</exception>
        /// <exception cref="System.ArgumentException">The path contains a character that is not valid. Path specified is empty string.</exception>
        /// <exception cref="System.ArgumentNullException">The path is a null reference.</exception>
        /// <exception cref="System.NotSupportedException">The path refers to a wrong device.</exception>
        /// <exception cref="System.UnauthorizedAccessException">The caller does not have the required permission.</exception>
        /// <exception cref="System.IO.IOException">The file or directory specified by path is a file, or the network name is not known.</exception>
        private static void AddFilesToCopyForFolder(IDictionary<string, string> filesToCopy,
            string sourceDirName, string destinationDirName, Collection<string> skipFiles = null,
            Collection<string> skipFolders = null, bool overwrite = false)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            // A missing source folder throws rather than adding nothing. This only happens if the
            // folder vanishes after GetExistedSourceItem found it.
            if (!dir.Exists)
            {
                var message = SafeFormatter.Format(ApplianceLocalization.Culture, 
                    ApplianceLocalization.SourceDirectoryNotFoundError, sourceDirName);
                throw new DirectoryNotFoundException(message);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo sourceFile in files)
            {
                // Skip entries are matched as case-insensitive suffixes of the file name, so
                // ".obnoria" drops any .obnoria file found inside a copied folder. A file such as
                // "install.OBNORIA" under BMR is skipped as well.
                if (skipFiles != null && skipFiles.Any(x => sourceFile.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string targetFileName = Path.Combine(destinationDirName, sourceFile.Name);

                // Copy the file
                AddFileToCopy(filesToCopy, sourceFile.FullName, targetFileName, overwrite);
            }

            // If copying subdirectories, copy them and their contents to new location.
            DirectoryInfo[] subfolders = dir.GetDirectories();
            foreach (var subfolder in subfolders)
            {
                // Folder skip entries must match the whole folder name, case-insensitively, so
                // "log" skips "Log" but not "logs".
                if (skipFolders != null && skipFolders.Any(x => subfolder.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string newDestinationDirName = Path.Combine(destinationDirName, subfolder.Name);

                // Recursion goes to every depth and keeps the relative layout under the
                // destination folder. Folders reached through links are not told apart from
                // ordinary ones.
                AddFilesToCopyForFolder(filesToCopy, subfolder.FullName, newDestinationDirName, skipFiles,
                    skipFolders, overwrite);
            }
        }

        private static BmrSourceFileInfo GetExistedSourceItem(IEnumerable<BmrSourceFileInfo> items, bool isFolder,
            string systemMountPoint, string recoveryMountPoint)
        {
            foreach (var sourceItem in items)
            {
                string fullPath = GetFullPathForSourceItem(sourceItem, systemMountPoint, recoveryMountPoint);

                // For folder items only directories count, and for file items only files. A file
                // and a folder sharing the same path are never confused.
                if (isFolder)
                {
                    if (Directory.Exists(fullPath))
                    {
                        return sourceItem;
                    }

                    continue;
                }

                if (File.Exists(fullPath))
                {
                    return sourceItem;
                }
            }

            return null;
        }

        private static string GetFullPathForSourceItem(BmrSourceFileInfo item, string systemMountPoint,
            string recoveryMountPoint)
        {
            // Each candidate marks its own partition, so one item can mix system and recovery
            // sources.
            string mountPoint = item.IsLocatedOnSystemPartition ? systemMountPoint : recoveryMountPoint;
            string fullPath = Path.Combine(mountPoint, item.SourcePath);
            return fullPath;
        }

        private static void AddFileToCopy(IDictionary<string, string> filesToCopy,
            string sourceFile, string targetFile, bool overwrite = false)
        {
            // With overwrite set, the source path key is assigned without checking targets, so two
            // sources may end up mapped to the same target path.
            if (overwrite)
            {
                filesToCopy[sourceFile] = targetFile;
                return;
            }

            // if we have file with the same name but from a different path, just skip it
            if (filesToCopy.Values.Any(x => x.Equals(targetFile, StringComparison.OrdinalIgnoreCase)))
                return;

            filesToCopy[sourceFile] = targetFile;
        }

        private static bool CheckFileOrFolderExists(string fileName, bool isSystemPartition, bool isFolder,
            string systemAccessPath, string recoveryAccessPath)
        {
            string accessPath = isSystemPartition ? systemAccessPath : recoveryAccessPath;
            string pathToCheck = Path.Combine(accessPath, fileName);
            // Null access paths are passed by the check-list lookup for the partition that goes
            // unused. Path.Combine would throw on a null, so the flag must select the non-null
            // path.
            return isFolder ? Directory.Exists(pathToCheck) : File.Exists(pathToCheck);
        }
    }
}
