/*
 * Version entry that also carries a full FileVersionSpecification, so CachingFile can assign a
 * version's specification straight from the cache.
 */
using System.Runtime.Serialization;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.Caching
{
    [DataContract(Name = "cachedFileVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    [System.Serializable]
    public class CachedFileVersion : FileVersionEntry
    {
        public CachedFileVersion()
        {
            Specification = new FileVersionSpecification();
        }

        /// <summary>
        /// Copies only SpecificationFileId and Modified from the entry; BaseRpfsFileId keeps its
        /// default of zero.
        /// </summary>
        public CachedFileVersion(FileVersionEntry fileVersionEntry, FileVersionSpecification fileVersionSpecification)
        {
            Specification = fileVersionSpecification;
            SpecificationFileId = fileVersionEntry.SpecificationFileId;
            Modified = fileVersionEntry.Modified;
        }

        /// <summary>
        /// Hides an inherited Specification member, so code holding this object as a
        /// FileVersionEntry reaches the base member, not this one.
        /// </summary>
        [DataMember(Name = "specification", Order = 1)]
        public new FileVersionSpecification Specification { get; set; }

        [DataMember(Name = "baseRpfsFileId", Order = 2)]
        public ulong BaseRpfsFileId { get; set; }
    }
}
