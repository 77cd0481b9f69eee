using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Diagnostics.Rpfs
{
    /// <summary>
    /// An object of a repository's file system in the structure dump; DumpError is set when it could not be read.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics/rpfs")]
    public abstract class BaseRpfsObjectContract
    {
        [DataMember]
        public WCFClientBase.ServerError DumpError { get; set; }
    }
}
