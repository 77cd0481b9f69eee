/*
 * Holds the committed versions with headers of one file and removes duplicates among them. Callers
 * group the versions by creation time and pass an original and a duplicate to DeleteDuplicate. It
 * reparents the duplicate's children to the original, uncommits the duplicate and reads the
 * affected entries again, so the list follows the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs {
    public class FileVersionsInfoChain : IFileVersionsInfoChain {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly List<FileVersionInfo> _versions;
        
        public FileVersionsInfoChain(IEnumerable<FileVersionInfo> versions) {
            _versions = versions.ToList();
        }

        public static FileVersionsInfoChain LoadFrom(IFile file) {
            var versions = from x in file.Versions
                           select FileVersionInfo.Read(x)
                               into info
                               where info.HasHeader && info.Committed
                               select info;

            return new FileVersionsInfoChain(versions);
        }

        public IEnumerable<IGrouping<DateTime, FileVersionInfo>> GroupByCreatedTime() {
            return _versions.GroupBy(x => x.CreatedTimestamp);
        }

        /// <summary>
        /// Children are copied into a list before reparenting because Reload changes _versions.
        /// Example: with duplicate 8, children 9 and 10 and original 7, versions 9 and 10 get
        /// parent 7, then 8 is uncommitted and dropped from the list.
        /// </summary>
        public void DeleteDuplicate(FileVersionInfo original, FileVersionInfo duplicate,
            CancellationToken cancellationToken) {
            _logger.Debug("deleting duplicate (file version {0})", duplicate.Number);

            var children = _versions.Where(x => (x.ParentNumber == duplicate.Number)).ToList();
            foreach (var child in children) {
                _logger.Debug("Setting parent for file version '{0}' to file version '{1}'",
                    child.Number,
                    original.Number
                    );
                SetParentReference(child, original);
            }
            duplicate.FileVersion.MarkUncommitted();
            Reload(duplicate);
        }

        public override string ToString() {
            return string.Join(
                Environment.NewLine,
                from info in _versions.OrderBy(x => x.Epoch) select info.ToString()
            );
        }

        /// <summary>
        /// Removes every entry with the same number and reads the version again. It is added back
        /// only while still committed, so an uncommitted duplicate disappears and a reparented
        /// child comes back as freshly read.
        /// </summary>
        private void Reload(FileVersionInfo info) {
            _versions.RemoveAll(x => (x.Number == info.Number));
            var reloadVersion = FileVersionInfo.Read(info.FileVersion);
            if (reloadVersion.Committed) {
                _versions.Add(reloadVersion);
            }
        }

        private void SetParentReference(FileVersionInfo child, FileVersionInfo parent) {
            child.FileVersion.SetParent(parent.FileVersion, true);
            Reload(child);
        }
    }
}
