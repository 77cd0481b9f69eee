/*
 * Builds an IEC2Server for a region and a set of account keys; the server it returns is
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public interface IEC2ServerFactory
    {
        IEC2Server Create(EC2BasicLocation location, AmazonCredentials credentials);
    }
}
