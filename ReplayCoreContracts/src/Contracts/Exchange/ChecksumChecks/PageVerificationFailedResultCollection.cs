/*
 * Serializable list of failed pages, which serializes each item under the name
 * "pageVerificationFailedResult".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    [CollectionDataContract(Name = "pageVerificationFailedResults", ItemName = "pageVerificationFailedResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PageVerificationFailedResultCollection : List<PageVerificationFailedResult>
    {
    }
}
