using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// The fixes of the releases up to an update, and the experimental patches the update takes in.
    /// </summary>
    [DataContract(Name = "updateFixedIssues", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateFixedIssues
    {
        public UpdateFixedIssues()
        {
            Issues = new Collection<UpdateFixedIssue>();
            ExperimentalPatches = new Collection<string>();
        }

        [DataMember(Name = "issues")]
        public Collection<UpdateFixedIssue> Issues { get; set; }

        [DataMember(Name = "experimentalPatches")]
        public Collection<string> ExperimentalPatches { get; set; }
    }
}
