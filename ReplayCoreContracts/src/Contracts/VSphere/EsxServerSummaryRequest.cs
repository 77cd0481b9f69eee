/*
 * Carries the host, port and credentials that IVSphereService.GetEsxServerSummary uses to reach an
 * ESXi server or vCenter.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Asks for the summary of an ESXi server or vCenter.
    /// </summary>
    [DataContract(Name = "esxServerSummaryRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxServerSummaryRequest
    {
        /// <summary>
        /// Leaves Host and Credentials null and Port zero, so the caller or deserialization must
        /// fill them in.
        /// </summary>
        public EsxServerSummaryRequest()
        {
        }

        public EsxServerSummaryRequest(string host, int port, BaseCredentials credentials)
        {
            Host = host;
            Port = port;
            Credentials = credentials;
        }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public BaseCredentials Credentials { get; set; }
    }
}
