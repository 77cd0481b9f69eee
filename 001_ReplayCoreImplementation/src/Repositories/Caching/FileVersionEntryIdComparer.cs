/*
 * Equality comparer for FileVersionEntry that looks only at SpecificationFileId, usable by hashed
 * collections and LINQ set operations such as HashSet or Distinct.
 */
using System.Collections.Generic;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.Caching
{
    /// <summary>
    /// Version entries are equal when they point at the same specification file.
    /// </summary>
    public class FileVersionEntryIdComparer : IEqualityComparer<FileVersionEntry>
    {
        public bool Equals(FileVersionEntry x, FileVersionEntry y)
        {
            // Covers two nulls as well as the same instance.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null && x.SpecificationFileId == y.SpecificationFileId;
        }

        public int GetHashCode(FileVersionEntry obj)
        {
            // Hashes the same single field that Equals compares, so equal entries always hash
            // alike; null hashes to 0.
            return obj == null ? 0 : obj.SpecificationFileId.GetHashCode();
        }
    }
}
