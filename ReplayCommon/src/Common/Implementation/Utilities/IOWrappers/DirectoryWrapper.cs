/*
 * Passes each directory operation straight to System.IO.Directory, so that callers holding
 * IDirectoryWrapper can be given a test double. Only HasWritePermissions adds logic of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public class DirectoryWrapper : IDirectoryWrapper
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }

        public string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        {
            return Directory.EnumerateFiles(path, searchPattern);
        }

        public IEnumerable<string> EnumerateFileSystemEntries(string path)
        {
            return Directory.EnumerateFileSystemEntries(path);
        }

        public string GetDirectoryRoot(string path)
        {
            return Directory.GetDirectoryRoot(path);
        }

        public bool HasWritePermissions(string path)
        {
            // A random name keeps the probe from landing on an existing file. Should one exist
            // anyway, CreateNew throws IOException, which reads as no permission.
            var probe = Path.Combine(path, Path.GetRandomFileName());
            try
            {
                // DeleteOnClose removes the probe when the using block disposes the stream, so a
                // successful check leaves no file behind.
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException || exception is IOException)
            {
                // A missing directory also lands here, because DirectoryNotFoundException is an
                // IOException. Other exceptions, such as ArgumentException for an invalid path,
                // propagate to the caller.
                return false;
            }
        }
    }
}
