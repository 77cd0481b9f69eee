namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Directory operations that retry a few times when the file system briefly refuses them
    /// (a handle still open by a scanner or the driver that just dismounted a volume).
    /// </summary>
    public class DirectoryHelper
    {
        private const int _attempts = 5;
        private static readonly TimeSpan _retryDelay = TimeSpan.FromMilliseconds(200);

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
