/*
 * Serializable list of instances; SqlServerComponents starts with an empty one, and HasDatabases
 * goes through it.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// SQL Server instances.
    /// </summary>
    [CollectionDataContract]
    public class InstancesCollection : List<Instance>
    {
        public InstancesCollection()
        {
        }

        /// <summary>
        /// Copies the given instances; null items throws ArgumentNullException.
        /// </summary>
        public InstancesCollection(IEnumerable<Instance> items)
            : base(items)
        {
        }
    }
}
