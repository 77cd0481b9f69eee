using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// The request of the auto-update job's installer-launch child; its timeouts are the parent's request.
    /// </summary>
    [DataContract(Name = "launchInstallerJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LaunchInstallerJobRequest : ChildBackgroundJobRequest
    {
    }
}
