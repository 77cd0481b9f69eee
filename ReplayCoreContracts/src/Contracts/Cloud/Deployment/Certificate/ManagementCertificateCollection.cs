/*
 * A List of ManagementCertificateConfiguration that can be serialized both as a data contract
 * collection and in binary form. The constructor that takes items copies them into the new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment.Certificate
{
    [Serializable]
    [CollectionDataContract(Name = "managementCertificateCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ManagementCertificateCollection : List<ManagementCertificateConfiguration>
    {
        public ManagementCertificateCollection()
        {
        }

        public ManagementCertificateCollection(IEnumerable<ManagementCertificateConfiguration> items)
            : base(items)
        {
        }

    }
}
