using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// The export settings kept in the Core's configuration ("Export"): whether the post-processing of an exported
    /// volume that fails with a Win32 or file system library error is tried once more through a file system mount of
    /// the volume image (vStor).
    /// </summary>
    [DataContract(Name = "exportConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportConfiguration
    {
        [DataMember(Name = "fallbackToVStor")]
        public bool FallbackToVStor { get; set; }
    }
}
