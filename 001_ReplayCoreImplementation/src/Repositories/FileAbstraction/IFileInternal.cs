/*
 * Extends IFile with what the repository's own code needs on a file: a settable version list,
 * builders for base, raw and staging-area versions, deleting and counting versions, refreshing
 * modification dates, clean-up, and attaching, detaching or joining with another File.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IFileInternal : IFile
    {
        IEnumerable<IFileVersion> Versions { get; set; }

        IFileVersionBuilder CreateBaseVersion(FileVersionParameters parameters);

        IFileVersionRawBuilder CreateRawVersion(FileVersionParameters parameters, bool isBase);

        /// <summary>
        /// Takes the parent's version number and the staging area's information, and returns only
        /// the base builder interface rather than a specific builder type.
        /// </summary>
        IFileVersionBuilderBase CreateVersionInStagingArea( FileVersionParameters parameters, ulong parentVersionNumber, StagingAreaFileVersionInfo stagingAreaFileVersionInfo);

        void UnsafeDeleteVersion(IFileVersionInternal version, CancellationToken cancellationToken);

        void RefreshModificationDate(IEnumerable<ulong> fileVersionsIds);

        ulong GetFileVersionsCount();

        void CleanUp();

        void Attach(IFileVersionInternal version);

        void Detach(IFileVersionInternal version);

        void Join(File file);
    }
}
