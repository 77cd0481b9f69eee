/*
 * A patch description, read and written as XML by the data contract serializer. Both collections
 * start empty, whether the object is built in code or read from XML, so a description without
 * defect ids or files yields empty lists rather than nulls.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// A patch installed over the Core: its name, kind, the defects it fixes and the files it
    /// replaced.
    /// </summary>
    [DataContract(Name = "patch", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Patch
    {
        public Patch()
        {
            DefectIds = new Collection<string>();
            Files = new Collection<string>();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "patchType")]
        public PatchType PatchType { get; set; }

        [DataMember(Name = "defectIds")]
        public Collection<string> DefectIds { get; set; }

        [DataMember(Name = "files")]
        public Collection<string> Files { get; set; }

        /// <summary>
        /// The serializer does not run the constructor. Without this hook, a file lacking these
        /// elements would leave them null, and PatchDetector reads Files of every installed patch.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            DefectIds = new Collection<string>();
            Files = new Collection<string>();
        }
    }
}
