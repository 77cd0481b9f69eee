/*
 * Serializable list of FileVersionSpecification items, under a fixed contract name, so many
 * versions travel as one document.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [CollectionDataContract(Name = "versionSpecifications", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class FileVersionSpecificationCollection : Collection<FileVersionSpecification>
    {
    }
}
