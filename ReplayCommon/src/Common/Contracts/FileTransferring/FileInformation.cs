using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Whether a file exists, and where it does, its name, MD5 hash and version.
    /// </summary>
    [DataContract(Name = "fileInformation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileInformation
    {
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "md5Hash")]
        public string MD5Hash { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "fileStatus")]
        public FileStatus FileStatus { get; set; }
    }
}
