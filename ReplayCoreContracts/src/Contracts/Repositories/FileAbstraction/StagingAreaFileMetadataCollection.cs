using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    /// <summary>
    /// The versions in the staging directory of one agent.
    /// </summary>
    [CollectionDataContract]
    public class StagingAreaFileMetadataCollection : Collection<StagingAreaFileMetadata>
    {
    }
}
