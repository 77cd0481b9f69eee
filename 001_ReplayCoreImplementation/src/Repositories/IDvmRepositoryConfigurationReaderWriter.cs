/*
 * Declares reading and writing of DVM repository configuration. It covers a per-repository file
 * name derived from a Guid, a write of all repositories' configuration, a read that returns
 * internal configurations for one repository directory, and an event carrying RepositoryEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories
{
    public interface IDvmRepositoryConfigurationReaderWriter
    {
        event EventHandler<RepositoryEventArgs> RepositoryConfigurationWritten;

        string GetRepositoryConfigurationFileName(Guid repositoryId);

        /// <summary>
        /// Takes no arguments, so whatever it writes comes from the implementer's own state.
        /// </summary>
        void WriteRepositoriesConfiguration();

        ICollection<RepositoryConfigurationInternal> ReadRepositoriesConfiguration(RepositoryDirectory repositoryPathInfo);
    }
}
