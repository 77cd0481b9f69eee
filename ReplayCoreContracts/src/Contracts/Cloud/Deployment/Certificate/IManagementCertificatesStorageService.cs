/*
 * Contract for storing management certificates by subscription id. It can load certificates from
 * file content, list them, return one certificate's info or full configuration, and remove one.
 * Callers can also subscribe to the ManagementCertificateDeleting event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment.Certificate
{
    public interface IManagementCertificatesStorageService
    {
        event EventHandler<ManagementCertificatesEventArgs> ManagementCertificateDeleting;

        IEnumerable<ManagementCertificateInfo> ListCertificates();

        void LoadCertificatesFromFile(string fileContent);

        ManagementCertificateInfo GetCertificateInfo(Guid subscriptionId);

        ManagementCertificateConfiguration GetCertificate(Guid subscriptionId);

        void RemoveCertificate(Guid subscriptionId);
    }
}
