/*
 * A list of repository paths serialized as a collection contract, with an empty constructor and
 * one that copies any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    [CollectionDataContract(Namespace = "http://replay.com/reporting")]
    public class RepositoryPathCollection : List<RepositoryPath>
    {
        public RepositoryPathCollection()
        {
        }

        public RepositoryPathCollection(IEnumerable<RepositoryPath> collection)
            : base(collection)
        {
        }
    }
}
