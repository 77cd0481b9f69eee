/*
 * Request for a background job that downloads Exchange DLLs for one server version into a list of
 * file names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.FileTransferring;

namespace Replay.Core.Contracts.Exchange
{
    [DataContract(Name = "downloadExchangeDllsJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class DownloadExchangeDllsJobRequest : Replay.Core.Contracts.BackgroundJobs.BackgroundJobRequest
    {
        public DownloadExchangeDllsJobRequest()
        {
            // A DataContractSerializer runs no constructor, so DllsToDownload is null after
            // deserialization when the payload lacks it.
            DllsToDownload = new FileNameDictionary();
        }

        [DataMember(Name = "exchangeServerVersion")]
        public Replay.Common.Contracts.Metadata.Exchange.ExchangeServerVersion ExchangeServerVersion { get; set; }

        /// <summary>
        /// The agent whose Exchange installation the DLLs are for.
        /// </summary>
        [DataMember(Name = "realAgentId")]
        public Guid RealAgentId { get; set; }

        [DataMember(Name = "dllsToDownload")]
        public FileNameDictionary DllsToDownload { get; set; }
    }
}
