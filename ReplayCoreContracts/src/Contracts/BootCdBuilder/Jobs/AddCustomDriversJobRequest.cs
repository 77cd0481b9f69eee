/*
 * Child job request for the boot CD step that adds custom drivers: INF paths, the image tool and
 * Obnoria paths, the Windows PE type and a summary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "addCustomDriversJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddCustomDriversJobRequest : ChildBackgroundJobRequest
    {
        /// <summary>
        /// InfPaths has no initializer, so it stays null unless it is set or deserialized.
        /// </summary>
        [DataMember(Name = "infPaths")]
        public List<string> InfPaths { get; set; }

        [DataMember(Name = "peImageToolPath")]
        public string PeImageToolPath { get; set; }

        [DataMember(Name = "obnoriaPath")]
        public string ObnoriaPath { get; set; }

        [DataMember(Name = "windowsPeType")]
        public WindowsPeType WindowsPeType { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
