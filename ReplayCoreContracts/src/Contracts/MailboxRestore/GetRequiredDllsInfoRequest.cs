/*
 * The input of GetRequiredDllsInfo, which answers with an ExchangeDllCollection. Unlike
 * GetRequiredExchangeDlls, which takes only the Exchange version, it also names a host,
 * credentials and a directory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "getRequiredDllsInfoRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GetRequiredDllsInfoRequest
    {
        [DataMember(Name = "version")]
        public ExchangeServerVersion Version { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }

        [DataMember(Name = "directory")]
        public string Directory { get; set; }
    }
}
