/*
 * A serializable list of ConstraintState entries; CollectionDataContract makes it travel as a
 * plain list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    [CollectionDataContract(Name = "constraintStateCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ConstraintStateCollection : List<ConstraintState>
    {
        public ConstraintStateCollection()
        {
        }

        /// <summary>
        /// Copies the given entries in order; a null items throws from the List constructor.
        /// </summary>
        public ConstraintStateCollection(IEnumerable<ConstraintState> items)
            : base(items)
        {
        }
    }
}
