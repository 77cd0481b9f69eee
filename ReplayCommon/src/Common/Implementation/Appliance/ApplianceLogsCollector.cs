/*
 * Zips every file under the Core's log folder, subfolders included, into one archive in the folder
 * given. The archive is written under a ".part" name and renamed only once it is complete; if the
 * run fails or is cancelled, the partial file is deleted. The parameterless constructor takes the
 * log folder from the directory of the logger's file path.
 */
namespace Replay.Common.Implementation.Appliance
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;
    using Replay.Common.Contracts.Appliance;
    using Replay.Logging;

    /// <summary>
    /// Collects the server's logs into one zip archive (ServerLogs_yyyyMMdd_HHmmss.zip) in the folder given: every file of
    /// the folder the Core's log is written to. The logs of the appliance host's hardware management software are not
    /// collected here: that software is not on this machine.
    /// </summary>
    public class ApplianceLogsCollector : IApplianceLogsCollector
    {
        private const string ArchiveNameFormat = "ServerLogs_{0:yyyyMMdd_HHmmss}.zip";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly string _logsFolder;

        /// <summary>
        /// When the logger has no file path, the folder stays null: construction still succeeds,
        /// and the error comes later from CollectApplianceLogs as DirectoryNotFoundException.
        /// </summary>
        public ApplianceLogsCollector()
            : this(LoggerFactory.Instance.LogFilePath == null ? null : Path.GetDirectoryName(Path.GetFullPath(LoggerFactory.Instance.LogFilePath)))
        {
        }

        public ApplianceLogsCollector(string logsFolder)
        {
            _logsFolder = logsFolder;
        }

        public void CollectApplianceLogs(string logsPath, CancellationToken cancellationToken)
        {
            // An empty path is rejected here as well, with ArgumentNullException.
            if (string.IsNullOrEmpty(logsPath))
            {
                throw new ArgumentNullException("logsPath");
            }

            if (_logsFolder == null || !Directory.Exists(_logsFolder))
            {
                throw new DirectoryNotFoundException(string.Format(CultureInfo.InvariantCulture, "The folder of the server logs '{0}' does not exist", _logsFolder));
            }

            Directory.CreateDirectory(logsPath);
            var archivePath = Path.Combine(logsPath, string.Format(CultureInfo.InvariantCulture, ArchiveNameFormat, DateTime.Now));
            var partialPath = archivePath + ".part";
            try
            {
                using (var archiveStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write))
                using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
                {
                    foreach (var file in Directory.GetFiles(_logsFolder, "*", SearchOption.AllDirectories))
                    {
                        // Cancellation is checked before each file is added; the exception passes
                        // through the finally block, which deletes the partial archive.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each entry keeps its path relative to the log folder, with forward
                        // slashes. Example: folder "C:\Logs" and file "C:\Logs\sub\a.log" give the
                        // entry "sub/a.log".
                        var entryName = file.Substring(_logsFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
                        _logger.Debug("Adding '{0}' to the server logs archive '{1}'", file, archivePath);

                        // The Core's own log is still being written: it is read with others allowed to write it.
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var target = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                }

                // Runs only after the zip has been disposed and its directory written, so the
                // final name only ever holds a complete archive.
                File.Move(partialPath, archivePath);
            }
            finally
            {
                // After a successful move the ".part" file is gone, so this deletes only what a
                // failed or cancelled run left behind.
                if (File.Exists(partialPath))
                {
                    File.Delete(partialPath);
                }
            }

            _logger.Info("The server logs are collected into '{0}'", archivePath);
        }
    }
}
