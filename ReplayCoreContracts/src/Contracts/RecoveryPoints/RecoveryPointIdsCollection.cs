/*
 * A list of recovery point id strings, serialized as a collection contract under the name and
 * namespace in its attribute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.RecoveryPoints
{
    [Serializable]
    [CollectionDataContract(Name = "recoveryPointIdsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointIdsCollection : List<string>
    {
        public RecoveryPointIdsCollection()
        {
        }

        /// <summary>
        /// Copies the given ids in order.
        /// </summary>
        public RecoveryPointIdsCollection(IEnumerable<string> items)
            : base(items)
        {
        }

    }
}
