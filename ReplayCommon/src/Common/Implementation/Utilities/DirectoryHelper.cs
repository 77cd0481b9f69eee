namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.IO;
    using System.Threading;
    using Replay.Common.Contracts.Utilities.StatusWriter;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Directory operations that retry a few times when the file system briefly refuses them
    /// (a handle still open by a scanner or the driver that just dismounted a volume).
    /// </summary>
    public class DirectoryHelper
    {
        private const int _attempts = 5;
        private static readonly TimeSpan _retryDelay = TimeSpan.FromMilliseconds(200);

        private readonly IWin32 _win32;

        public DirectoryHelper()
        {
        }

        /// <summary>
        /// A helper for copying and removing directory trees, told of each file (the system calls
        /// may be null).
        /// </summary>
        public DirectoryHelper(IWin32 win32)
        {
            _win32 = win32;
        }

        /// <summary>
        /// A file was copied.
        /// </summary>
        public event EventHandler<DirectoryHelperFileEventArgs> OnCopyFile;

        /// <summary>
        /// A file could not be copied; a handler may throw to stop the copy. Without a handler the
        /// copy stops with the error.
        /// </summary>
        public event EventHandler<DirectoryHelperFileEventArgs> OnCopyFileError;

        /// <summary>
        /// A file was deleted.
        /// </summary>
        public event EventHandler<DirectoryHelperFileEventArgs> OnDeleteFile;

        /// <summary>
        /// Copies the files and subdirectories of the source into the destination (created when
        /// missing). The source may end in a file pattern ("C:\\dir\\*"): only the entries of the
        /// directory that match it are copied. Existing files are kept unless overwrite is set.
        /// </summary>
        public void CopyDirectory(string source, string destination, CancellationToken cancellationToken, IStatusWriter statusWriter, bool overwrite = false)
        {
            string sourceDirectory = source;
            string pattern = "*";
            string lastPart = Path.GetFileName(source);
            if (!string.IsNullOrEmpty(lastPart) && lastPart.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                sourceDirectory = Path.GetDirectoryName(source);
                pattern = lastPart;
            }

            CopyDirectoryContent(sourceDirectory, pattern, destination, cancellationToken, overwrite);
        }

        /// <summary>
        /// Deletes the directory with everything in it, file by file (each deletion told through
        /// OnDeleteFile); a directory that is not there counts as deleted.
        /// </summary>
        public void RemoveDirectory(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                var handler = OnDeleteFile;
                if (handler != null)
                {
                    handler(this, new DirectoryHelperFileEventArgs(file, null, null));
                }
            }

            foreach (var directory in Directory.GetDirectories(path))
            {
                RemoveDirectory(directory, cancellationToken);
            }

            DeleteDirectoryConfidently(path, false);
        }

        private void CopyDirectoryContent(string sourceDirectory, string pattern, string destination, CancellationToken cancellationToken, bool overwrite)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(sourceDirectory, pattern))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Path.Combine(destination, Path.GetFileName(file));
                try
                {
                    if (overwrite || !File.Exists(target))
                    {
                        File.Copy(file, target, overwrite);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    var errorHandler = OnCopyFileError;
                    if (errorHandler == null)
                    {
                        throw;
                    }

                    errorHandler(this, new DirectoryHelperFileEventArgs(file, target, ex));
                    continue;
                }

                var handler = OnCopyFile;
                if (handler != null)
                {
                    handler(this, new DirectoryHelperFileEventArgs(file, target, null));
                }
            }

            foreach (var directory in Directory.GetDirectories(sourceDirectory, pattern))
            {
                CopyDirectoryContent(directory, "*", Path.Combine(destination, Path.GetFileName(directory)), cancellationToken, overwrite);
            }
        }

        /// <summary>
        /// Creates the directory and any missing parents; an existing directory is left as it is.
        /// </summary>
        public static void CreateDirectoryConfidently(string directoryName)
        {
            Retry(() => Directory.CreateDirectory(directoryName));
        }

        /// <summary>
        /// Deletes the directory (with its content when recursive); a directory that is not there counts as deleted.
        /// </summary>
        public static void DeleteDirectoryConfidently(string directoryName, bool recursive)
        {
            Retry(() =>
            {
                try
                {
                    Directory.Delete(directoryName, recursive);
                }
                catch (DirectoryNotFoundException)
                {
                }
            });
        }

        private static void Retry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    throw;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < _attempts)
                {
                    Thread.Sleep(_retryDelay);
                }
            }
        }
    }
}
