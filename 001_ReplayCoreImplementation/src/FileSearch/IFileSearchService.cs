/*
 * Declares two lifecycles. File searches start from a request and are then addressed by search
 * Guid, and file restores start likewise and are then addressed by restore Guid.
 */
using System;
using Replay.Core.Contracts.FileSearch;

namespace Replay.Core.Implementation.FileSearch
{
    public interface IFileSearchService
    {
        FileSearchInfoCollection AllSearchStatuses { get; }

        void StartSearch(FileSearchRequest request);

        void PauseSearch(Guid searchId);

        void ResumeSearch(Guid searchId);

        void CancelSearch(Guid searchId);

        void DeleteSearch(Guid searchId);

        FileSearchInfo GetSearchStatus(Guid searchId);

        /// <summary>
        /// The startIndex parameter lets callers fetch results from an offset onward instead of all
        /// at once.
        /// </summary>
        FoundFileInfoCollection GetSearchResults(Guid searchId, uint startIndex);

        void StartRestoreFiles(FileRestoreRequest request);

        uint GetRestoredFilesCount(Guid restoreId);

        void CancelRestore(Guid restoreId);
    }
}
