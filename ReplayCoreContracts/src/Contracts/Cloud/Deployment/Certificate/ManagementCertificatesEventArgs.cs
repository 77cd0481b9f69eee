/*
 * Event data that names only the subscription whose management certificates the event concerns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment.Certificate
{
    public class ManagementCertificatesEventArgs : EventArgs
    {
        public Guid SubscriptionId { get; set; }
    }
}
