namespace Replay.Common.Contracts.Utilities.Zip
{
    /// <summary>
    /// Unpacks zip archives.
    /// </summary>
    public interface IZipUnpacker
    {
        /// <summary>
        /// Unpacks every entry of the archive below <paramref name="destinationDirectory"/>.
        /// </summary>
        /// <exception cref="Replay.Common.Contracts.BootCdBuilder.Exceptions.BrokenArchiveException">The file is not a readable zip archive.</exception>
        /// <exception cref="Replay.Common.Contracts.BootCdBuilder.Exceptions.ArchiveStructureException">An entry would land outside the destination.</exception>
        void UnpackArchive(string archivePath, string destinationDirectory);
    }
}
