/*
 * Pairs one ProductVersion with the ids of the defects it fixed, kept as plain strings rather than
 * Defect objects.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// The defects fixed in one released version.
    /// </summary>
    [DataContract(Name = "updateFixedIssue", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateFixedIssue
    {
        public UpdateFixedIssue()
        {
            // Starts empty so ids can be added without a null check; the public setter can still
            // replace it, with null too.
            DefectIds = new Collection<string>();
        }

        [DataMember(Name = "version")]
        public ProductVersion Version { get; set; }

        [DataMember(Name = "defectIds")]
        public Collection<string> DefectIds { get; set; }
    }
}
