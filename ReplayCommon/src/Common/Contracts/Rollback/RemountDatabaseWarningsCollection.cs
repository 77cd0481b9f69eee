/*
 * Holds the remount warnings of a response; an item may be any subclass listed as known on
 * RemountDatabaseWarning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [CollectionDataContract(Name = "remountDatabaseWarningsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountDatabaseWarningsCollection : List<RemountDatabaseWarning>
    {
        public RemountDatabaseWarningsCollection() { }

        /// <summary>
        /// Copies the references of the warnings, not the warnings themselves.
        /// </summary>
        public RemountDatabaseWarningsCollection(IEnumerable<RemountDatabaseWarning> collection) : base(collection) { }
    }
}
