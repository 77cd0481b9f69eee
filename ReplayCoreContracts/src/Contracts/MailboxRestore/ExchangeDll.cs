/*
 * Describes one Exchange library the mailbox restore needs: its name, a path and a version, the
 * lowest version required, and a current path and version. All versions are strings, so any
 * ordering of them is up to the code that reads them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "exchangeDll", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeDll
    {
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "minRequiredVersion")]
        public string MinRequiredVersion { get; set; }

        [DataMember(Name = "currentFilePath")]
        public string CurrentFilePath { get; set; }

        [DataMember(Name = "currentVersion")]
        public string CurrentVersion { get; set; }
    }
}
