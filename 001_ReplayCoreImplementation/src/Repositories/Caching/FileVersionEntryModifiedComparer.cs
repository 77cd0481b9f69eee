using System.Collections.Generic;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.Caching
{
    /// <summary>
    /// Version entries are equal when they point at the same specification file and were last
    /// changed at the same time, so a cached version is still current.
    /// </summary>
    public class FileVersionEntryModifiedComparer : IEqualityComparer<FileVersionEntry>
    {
        public bool Equals(FileVersionEntry x, FileVersionEntry y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null && x.SpecificationFileId == y.SpecificationFileId && x.Modified == y.Modified;
        }

        public int GetHashCode(FileVersionEntry obj)
        {
            return obj == null ? 0 : obj.SpecificationFileId.GetHashCode() ^ obj.Modified.GetHashCode();
        }
    }
}
