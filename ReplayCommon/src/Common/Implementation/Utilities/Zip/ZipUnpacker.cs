/*
 * Unpacks a zip archive into a folder entry by entry, and refuses any entry whose resolved path
 * falls outside that folder. Directory entries become folders and file entries overwrite existing
 * files. A damaged archive surfaces as BrokenArchiveException.
 */
namespace Replay.Common.Implementation.Utilities.Zip
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using Replay.Common.Contracts.BootCdBuilder.Exceptions;
    using Replay.Common.Contracts.Utilities.Zip;

    public class ZipUnpacker : IZipUnpacker
    {
        public void UnpackArchive(string archivePath, string destinationDirectory)
        {
            var root = Path.GetFullPath(destinationDirectory);
            // The trailing separator makes the prefix check exact: with root C:\out, the target
            // C:\out2\a passes a bare prefix test but fails against C:\out\.
            var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar;
            try
            {
                using (var archive = ZipFile.OpenRead(archivePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var relative = entry.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
                        var target = Path.GetFullPath(Path.Combine(root, relative));
                        // GetFullPath has already folded any .. segments, so the check sees the
                        // real destination; case is ignored.
                        if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new ArchiveStructureException(string.Format(CultureInfo.InvariantCulture, "The entry '{0}' of the archive '{1}' lies outside the folder it is unpacked to", entry.FullName, archivePath));
                        }

                        // An empty Name means the full name ends in a slash, which marks a
                        // directory entry.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        // Parent folders are created here because an archive need not list them as
                        // entries of their own.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // Only InvalidDataException is translated; other I/O errors pass through
                // unchanged.
                throw new BrokenArchiveException(string.Format(CultureInfo.InvariantCulture, "The archive '{0}' is damaged or is not a zip archive: {1}", archivePath, ex.Message), ex);
            }
        }
    }
}
