using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E.SnapshotMetadata;

namespace Replay.Core.Contracts.O3E
{
    [DataContract]
    public class SnapshotIntegrityCheckerParameters
    {
        [DataMember]
        public IO3EDataFile DataFile { get; set; }

        [DataMember]
        public IBitmap Bitmap { get; set; }

        [DataMember]
        public O3ELowLevelConfiguration LowLevelConfiguration { get; set; }

        [DataMember]
        public O3ERecordProcessingPipelineParameters PipelineParameters { get; set; }
    }
}
