using System;
using System.Runtime.Serialization;

namespace Replay.Common.O3E.Phantom.Contracts
{
    /// <summary>
    /// Where a deployed storage server keeps its repository volume, its dictionary file and its journals.
    /// </summary>
    [DataContract]
    public class O3ERepositoryPathInfo
    {
        [DataMember(Order = 1)]
        public string RepositoryPath { get; set; }

        [DataMember(Order = 2)]
        public string DictionaryPath { get; set; }

        [DataMember(Order = 3)]
        public string JournalsPath { get; set; }
    }
}
