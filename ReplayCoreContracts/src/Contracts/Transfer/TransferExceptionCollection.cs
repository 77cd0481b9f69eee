/*
 * A list of wrapped exceptions that serializes as a collection data contract. The Exception
 * overload wraps each exception in EncapsulatedException before adding it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [CollectionDataContract(Name = "transferExceptionCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferExceptionCollection : List<WCFClientBase.EncapsulatedException>
    {
        public TransferExceptionCollection() { }

        /// <summary>
        /// The new list copies the items of the given sequence; later changes to that sequence do
        /// not reach it.
        /// </summary>
        public TransferExceptionCollection(IEnumerable<WCFClientBase.EncapsulatedException> collection) : base(collection) { }

        /// <summary>
        /// Adds an exception, wrapped so that it can be sent to the client.
        /// </summary>
        public void Add(Exception exception) { Add(new WCFClientBase.EncapsulatedException(exception)); }
    }
}
