/*
 * Fills a diagnostic repository contract with the repository's id and name.
 */
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    public class RepositoryConverter : BaseRpfsObjectConverter<RepositoryContract, DvmRepository>
    {
        public RepositoryConverter(DvmRepository repository) : base(repository)
        {
        }

        protected override void InternalWriteObject(RepositoryContract contractObject)
        {
            contractObject.Id = SourceObject.Id;
            contractObject.Name = SourceObject.Name;
        }
    }
}
