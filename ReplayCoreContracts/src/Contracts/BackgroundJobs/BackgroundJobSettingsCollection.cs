/*
 * List of BackgroundJobSettings as a data contract collection; the copy constructor takes any
 * sequence, and two entries for one job type are allowed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [CollectionDataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobSettingsCollection : List<BackgroundJobSettings>
    {
        public BackgroundJobSettingsCollection()
        {
        }

        public BackgroundJobSettingsCollection(IEnumerable<BackgroundJobSettings> collection)
            : base(collection)
        {
        }
    }
}
