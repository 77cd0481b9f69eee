/*
 * Declares the internal side of a file version. It adds Deleted and Updated events and links to
 * the repository, file system, file and specification. It also adds setters for the version's
 * parent, children, merged epochs, size, ids, creation time and commit state, along with Load,
 * Purge and Flush.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Repositories.FileAbstraction;
    using Replay.Core.Implementation.Repositories;
    using Replay.Core.Implementation.Repositories.FileAbstraction;
    using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

    public interface IFileVersionInternal : IFileVersion
    {
        /// <summary>
        /// A "this repository file" Deleted event as a .NET event
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        event Action<IFileVersionInternal> Deleted;

        bool IsDeleted { get; }

        /// <summary>
        /// Raised after the version's specification has been written (Flush), with its number and
        /// the written specification.
        /// </summary>
        event EventHandler<FileVersionUpdatedEventArgs> Updated;

        ulong VersionSize { get; }

        IEnumerable<IFileVersion> ChildVersions { get; }

        IDvmRepositoryInternal Repository { get; }

        IRepositoryFileSystem RepositoryFileSystem { get; }

        FileVersionSpecification Specification { get; }

        IFileInternal File { get; }

        /// <summary>
        /// SetBaseRpfsFileId is the only member in this interface that sets this value.
        /// </summary>
        ulong BaseRpfsFileId { get; }

        void Load();

        void Purge(CancellationToken cancellationToken);

        /// <summary>
        /// Adding a child requires the internal type, but DeleteChildVersion accepts any
        /// IFileVersion, which matches the element type of ChildVersions.
        /// </summary>
        void AddChildVersion(IFileVersionInternal childVersion);

        /// <summary>
        /// Merged epochs are added as a batch but removed one uint at a time through
        /// DeleteMergedEpoch.
        /// </summary>
        void AddMergedEpochs(IEnumerable<uint> mergedEpochs);

        void DeleteChildVersion(IFileVersion version);

        void DeleteMergedEpoch(uint epoch);

        /// <summary>
        /// allowChangeSpecification defaults to true when omitted.
        /// </summary>
        void SetParent(IFileVersionInternal fileVersion, bool allowChangeSpecification = true);

        /// <summary>
        /// Has the same two-map shape as IVolumeImageInternal.LoadRelatives: one map goes from a
        /// ulong key to a single version, the other to a list of child versions.
        /// </summary>
        void ResolveVersionNumbers(Dictionary<ulong, IFileVersionInternal> fileVersionDictionary, Dictionary<ulong, List<IFileVersionInternal>> childFileVersionDictionary);

        void SetBaseRpfsFileId(ulong baseRpfsFileId);

        void SetCreationTime(DateTimeOffset created);

        void SetSize(ulong size);

        void SetIndexFile(ulong indexFileId);

        void SetDeduplicated();

        /// <summary>
        /// Paired with MarkUncommitted below.
        /// </summary>
        void MarkCommitted();

        void MarkUncommitted();

        void RefreshMetadataModificationDate();

        void Flush();

        /// <summary>
        /// The largest total capacity of this version and its parents.
        /// </summary>
        ulong GetMaxTotalCapacity();
    }
}
