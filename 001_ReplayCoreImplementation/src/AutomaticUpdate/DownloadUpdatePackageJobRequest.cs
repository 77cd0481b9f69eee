using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// The request of the auto-update job's download child; what to download is the parent's request.
    /// </summary>
    [DataContract(Name = "downloadUpdatePackageJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DownloadUpdatePackageJobRequest : ChildBackgroundJobRequest
    {
    }
}
