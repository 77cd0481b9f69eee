using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Replay.Logging;

namespace Replay.Common.Implementation.Security
{
    /// <summary>
    /// Grants the current account access to files and folders it can't read (on a mounted volume, for
    /// example), and puts back their former access rules when it is disposed.
    /// </summary>
    public sealed class PermissionsHelper : IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Dictionary<string, FileSystemSecurity> _originalSecurity = new Dictionary<string, FileSystemSecurity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True once the access rules of any file or folder were changed.
        /// </summary>
        public bool WereAnyPermissionsAdjusted
        {
            get { return _originalSecurity.Count > 0; }
        }

        /// <summary>
        /// For each of the paths (relative to the root, or full) that exists and can't be read, grants
        /// the current account full control.
        /// </summary>
        public void AdjustAccessRightsIfNeeded(string rootPath, IEnumerable<string> paths)
        {
            foreach (var relativePath in paths)
            {
                var path = Path.Combine(rootPath, relativePath);
                if (!(File.Exists(path) || Directory.Exists(path)) || CanRead(path))
                {
                    continue;
                }

                AdjustAccessRights(path, null, FileSystemRights.FullControl);
            }
        }

        /// <summary>
        /// Grants the given account (the current one when null) the rights on the file or folder;
        /// its former access rules are put back on Dispose.
        /// </summary>
        public void AdjustAccessRights(string path, IdentityReference identity, FileSystemRights rights)
        {
            try
            {
                var account = identity ?? WindowsIdentity.GetCurrent().User;
                bool isDirectory = Directory.Exists(path);
                FileSystemSecurity security = isDirectory ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
                if (!_originalSecurity.ContainsKey(path))
                {
                    FileSystemSecurity original = isDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
                    original.SetSecurityDescriptorBinaryForm(security.GetSecurityDescriptorBinaryForm());
                    _originalSecurity.Add(path, original);
                }

                var inheritance = isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
                security.AddAccessRule(new FileSystemAccessRule(account, rights, inheritance, PropagationFlags.None, AccessControlType.Allow));
                SetAccessControl(path, security);
                _logger.Debug("Access rights of '{0}' adjusted", path);
            }
            catch (Exception ex)
            {
                _logger.Warn("Could not adjust access rights of '{0}': {1}", path, ex.Message);
            }
        }

        public void Dispose()
        {
            foreach (var entry in _originalSecurity)
            {
                try
                {
                    if (File.Exists(entry.Key) || Directory.Exists(entry.Key))
                    {
                        SetAccessControl(entry.Key, entry.Value);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Could not restore access rights of '{0}': {1}", entry.Key, ex.Message);
                }
            }

            _originalSecurity.Clear();
        }

        private static bool CanRead(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    using (Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                    {
                    }
                }
                else
                {
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                    }
                }

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                // in use or locked: not a question of access rights
                return true;
            }
        }

        private static void SetAccessControl(string path, FileSystemSecurity security)
        {
            var directorySecurity = security as DirectorySecurity;
            if (directorySecurity != null)
            {
                Directory.SetAccessControl(path, directorySecurity);
            }
            else
            {
                File.SetAccessControl(path, (FileSecurity)security);
            }
        }
    }
}
