/*
 * A plain list of ProtectedFile items that the data contract serializer writes as a volumeFiles
 * collection; it adds no behavior to List.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// The protected virtual disk files of a volume.
    /// </summary>
    [CollectionDataContract(Name = "volumeFiles", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeFilesCollection : List<ProtectedFile>
    {
        public VolumeFilesCollection()
        {
        }

        /// <summary>
        /// Copies the given files in their order; a null sequence throws ArgumentNullException.
        /// </summary>
        public VolumeFilesCollection(IEnumerable<ProtectedFile> items)
            : base(items)
        {
        }
    }
}
