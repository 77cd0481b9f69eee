/*
 * Carries one Exchange database file across a data-contract boundary: its local path, a separate
 * path for display and the server version, each serialized under the name given in its attribute.
 */
namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using Common.Contracts.Metadata.Exchange;
    using Contracts.Exchange;
    using Replay.Logging;

    [DataContract(Name = "edbFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EdbFile
    {
        [DataMember(Name = "localPath")]
        public string Path { get; set; }
        [DataMember(Name = "displayPath")]
        public string DisplayPath { get; set; }
        [DataMember(Name = "edbVersion")]
        public ExchangeServerVersion EdbVersion { get; set; }
    }
}
