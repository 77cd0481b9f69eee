/*
 * Data contract that carries a list of repository file specifications.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Replay.Core.Contracts.Repositories
{
    [DataContract]
    public class RepositoryFilesSpecification
    {
        public RepositoryFilesSpecification()
        {
            // The list starts empty rather than null, but a deserialized instance whose payload
            // omits it gets null, because DataContractSerializer does not run this constructor.
            FileSpecifications = new Collection<RepositoryFileSpecification>();
        }

        [DataMember]
        public Collection<RepositoryFileSpecification> FileSpecifications { get; set; }
    }
}
