using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Files to transfer: the name of each file with its path.
    /// </summary>
    [CollectionDataContract(Name = "fileNameDictionary", ItemName = "file", KeyName = "name", ValueName = "path", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileNameDictionary : Dictionary<string, string>
    {
        public FileNameDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
