using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Network;

namespace Replay.Common.Contracts.Metadata
{
    public interface ICoreMetadataService
    {
    }
}
