/*
 * Serializable list of VPC descriptions with its own collection contract name, so it serializes as
 * one named collection element.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Contracts.Virtualization.EC2
{
    [Serializable]
    [CollectionDataContract(Name = "ec2VpcInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Ec2VpcInfoCollection : List<Ec2VpcInfo>
    {
        public Ec2VpcInfoCollection()
        {
        }

        /// <summary>
        /// Copies the given items; a null sequence makes the List constructor throw
        /// ArgumentNullException.
        /// </summary>
        public Ec2VpcInfoCollection(IEnumerable<Ec2VpcInfo> items)
            : base(items)
        {
        }

    }
}
