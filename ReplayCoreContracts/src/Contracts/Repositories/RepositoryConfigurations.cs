/*
 * Groups three kinds of saved repository configuration into one serializable object: DVM, older
 * O3E and Phantom O3E. The constructor starts each collection empty. The three Has properties
 * report whether a kind has anything to restore, and treat a null collection as empty. A null is
 * possible after deserialization, since no callback here resets the collections.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using Replay.Core.Contracts.Repositories.O3E.Phantom;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// The repositories saved in a backup of the Core's configuration, by kind.
    /// </summary>
    [DataContract]
    public class RepositoryConfigurations
    {
        public RepositoryConfigurations()
        {
            RepositoryConfigurationsCollection = new Collection<RepositoryConfiguration>();
            // Holds the non-Phantom O3E type, named in full; Phantom repositories go in the next
            // collection as O3ERepositoryBackupConfiguration.
            O3ERepositoryConfigurationsCollection = new Collection<Replay.Core.Contracts.O3E.O3ERepositoryConfiguration>();
            O3EPhantomRepositoryConfigurationsCollection = new Collection<O3ERepositoryBackupConfiguration>();
        }

        [DataMember]
        public Collection<RepositoryConfiguration> RepositoryConfigurationsCollection { get; set; }

        [DataMember]
        public Collection<Replay.Core.Contracts.O3E.O3ERepositoryConfiguration> O3ERepositoryConfigurationsCollection { get; set; }

        [DataMember]
        public Collection<O3ERepositoryBackupConfiguration> O3EPhantomRepositoryConfigurationsCollection { get; set; }

        public bool HasConfigurations
        {
            // Example: a backup with one DVM repository and no O3E ones gives true here and false
            // from the two O3E checks.
            get { return RepositoryConfigurationsCollection != null && RepositoryConfigurationsCollection.Count > 0; }
        }

        public bool HasO3EConfigurations
        {
            get { return O3ERepositoryConfigurationsCollection != null && O3ERepositoryConfigurationsCollection.Count > 0; }
        }

        public bool HasO3EPhantomConfigurations
        {
            get { return O3EPhantomRepositoryConfigurationsCollection != null && O3EPhantomRepositoryConfigurationsCollection.Count > 0; }
        }
    }
}
