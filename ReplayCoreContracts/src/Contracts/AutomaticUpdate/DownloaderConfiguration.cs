/*
 * Single setting with a default: the download folder starts as the temp path of the running
 * account.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// Where an update package is downloaded to.
    /// </summary>
    [DataContract(Name = "downloaderConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DownloaderConfiguration
    {
        public DownloaderConfiguration()
        {
            // Only objects built in code get this value; Path.GetTempPath returns it with a
            // trailing directory separator.
            DestinationFolder = Path.GetTempPath();
        }

        [DataMember(Name = "destinationFolder")]
        public string DestinationFolder { get; set; }
    }
}
