using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.NetworkAccess;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.Agents.Configuration;
using Replay.Core.Implementation.Utilities.Storage;
using Replay.Core.NativeWrapper.DedupeVolumeManager;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories
{
    public interface IRepositoryServiceValidationHelper
    {
        void VerifyNetworkCredentials(RepositoryFilesSpecification filesSpecification);

        void VerifyNetworkCredentials(string path, string userName, string password);

        void VerifyNetworkRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications);
    }
}
