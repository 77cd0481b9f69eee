/*
 * Child job request for the boot CD step that deletes temporary files under PathToCleanUp. It
 * names the related boot CD, gives a temporary directory name template and adds a summary, all as
 * unchecked strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "deleteBootCdTemporaryFilesJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeleteBootCdTemporaryFilesJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "pathToCleanUp")]
        public string PathToCleanUp { get; set; }

        [DataMember(Name = "relatedBootCd")]
        public string RelatedBootCd { get; set; }

        [DataMember(Name = "temporaryDirectoryNameTemplate")]
        public string TemporaryDirectoryNameTemplate { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
