/*
 * A named SQL file group and its data files, as listed in DatabaseBase.FileGroups; new objects
 * start with an empty DataFiles list rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "fileGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileGroup
    {
        public FileGroup()
        {
            DataFiles = new List<DataFile>();
        }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "dataFiles", Order = 2)]
        public List<DataFile> DataFiles { get; set; }
    }
}
