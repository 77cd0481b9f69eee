/*
 * Checks, before an export to Azure, that the target folder name is well formed and that the
 * target container or folder does not already hold virtual machine files. Validate runs the
 * folder-name rules first, so a malformed name fails with ArgumentException before any storage
 * call. It then lists blobs through the page blob manager and throws InvalidVMLocationException if
 * any listed value ends in .vhd or .xml.
 */
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Replay.Core.Implementation.Export.Validation.WindowsAzure
{
    public sealed class WindowsAzureDuplicatePathValidator : ValidatorBase
    {
        private const int MaxFolderLength = 255;
        private const int MaxSubfoldersNumber = 254;
        private const string VhdExtension = ".vhd";
        private const string XmlExtension = ".xml";
        /// <summary>
        /// Accepts any characters except double quote, backslash, colon, pipe, angle brackets,
        /// asterisk and question mark, optionally followed by a single final slash. Forward slashes
        /// inside the name also match.
        /// </summary>
        private static readonly Regex FolderRegex = new Regex("^[^\"\\\\:|<>*?]*\\/{0,1}$", RegexOptions.Compiled);

        private readonly IWindowsAzurePageBlobManager _blobManager;
        private readonly WindowsAzureVirtualMachineLocation _location;

        public WindowsAzureDuplicatePathValidator(WindowsAzureVirtualMachineLocation location, IWindowsAzurePageBlobManager blobManager)
        {
            _location = location;
            _blobManager = blobManager;
        }

        public override void Validate()
        {
            ValidateFolderName(_location.DisksLocation.FolderName);

            IDictionary<string, string> blobs = _blobManager.ListBlobs(new StorageAccountLocalPath
                                                                   {
                                                                       ContainerName = _location.DisksLocation.ContainerName,
                                                                       FolderName = _location.DisksLocation.FolderName
                                                                   });
            // Matching is case-insensitive and applies to the dictionary values, so a blob named
            // disk.VHD also counts.
            if (blobs.Any(b => b.Value.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase) ||
                               b.Value.EndsWith(XmlExtension, StringComparison.OrdinalIgnoreCase)))
            {
                // A null or empty folder name targets the container root, so that message names
                // only the container.
                string message = string.IsNullOrEmpty(_location.DisksLocation.FolderName)
                    ? ExportLocalization.Culture.Format(ExportLocalization.WindowsAzureContainerAlreadyContainsVirtualMachineFiles,
                                                         _location.DisksLocation.ContainerName)
                    : ExportLocalization.Culture.Format(ExportLocalization.WindowsAzureFolderAlreadyContainsVirtualMachineFiles,
                                                        _location.DisksLocation.ContainerName, _location.DisksLocation.FolderName);
                throw new InvalidVMLocationException(message);
            }
        }

        private static void ValidateFolderName(string folderName)
        {
            if (string.IsNullOrEmpty(folderName))
                return;

            string[] folders = folderName.Split('/');
            // Segments are counted by splitting on slash: for example, "vms/web01" gives 2
            // segments, well under 254.
            if (folders.Length > MaxSubfoldersNumber)
                throw new ArgumentException(ExportLocalization.Culture.Format(ExportLocalization.WindowsAzureIncorrectNumberOfSubfolders, MaxSubfoldersNumber));

            if (folders.Any(folder => folder.Length > MaxFolderLength))
                throw new ArgumentException(ExportLocalization.Culture.Format(ExportLocalization.WindowsAzureInvalidFolderNameLength,
                    folderName, MaxFolderLength));

            if (!FolderRegex.IsMatch(folderName))
                throw new ArgumentException(ExportLocalization.Culture.Format(ExportLocalization.IncorrectWindowsAzureFolderName, folderName));

            // The regex lets a trailing slash and double slashes through, so these are rejected
            // separately: "vms/" fails on the ending and "vms//web" on the double slash.
            if (folderName.EndsWith("/", StringComparison.Ordinal) || folderName.Contains("//"))
                throw new ArgumentException(ExportLocalization.Culture.Format(ExportLocalization.IncorrectWindowsAzureFolderName, folderName));
        }
    }
}
