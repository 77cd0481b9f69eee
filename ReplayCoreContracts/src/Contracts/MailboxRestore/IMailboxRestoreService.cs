/*
 * Covers the mailbox restore flow, with ids returned by one call keying the next. OpenDatabase
 * yields the database Guid that the mailbox, folder, search and close calls take. StartSearch
 * yields a job whose id the search status, stop and result calls use. CreateRestoreSession yields
 * the session whose Guid the MAPI profile, address book and removal calls take. A restore then
 * runs either as a background job, polled through GetRestoreStatus, or directly through
 * PerformRestore.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.MailboxRestore.Restore;
using Replay.Core.Contracts.MailboxRestore.Search;

namespace Replay.Core.Contracts.MailboxRestore
{
    public interface IMailboxRestoreService
    {
        void VerifyDatabaseFilePath(string databaseFilePath);

        bool VerifyDatabaseLogsPath(string logsPath);

        bool VerifyDatabaseSystemPath(string systemPath);

        Guid OpenDatabase(OpenExchangeDatabaseRequest request);

        /// <summary>
        /// The second form also takes a cancellation token and a timeout, and returns the whole
        /// MrDatabase rather than only its id.
        /// </summary>
        MrDatabase OpenDatabase(OpenExchangeDatabaseRequest request, CancellationToken cancellationToken, TimeSpan timeout);

        MrDatabaseCollection GetOpenDatabases();

        void CloseDatabase(Guid databaseId);

        MrMailboxCollection GetMailboxes(Guid databaseId);

        MrFolderCollection GetFolders(GetFoldersRequest request);

        GetFolderItemsResponse GetFilteredMrFolderItemsByPage(MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber);

        void VerifyExchangeDlls(ExchangeServerVersion version);

        ExchangeServerVersion GetExchangeVersion(OpenExchangeDatabaseRequest request);

        ExchangeDllCollection GetRequiredExchangeDlls(ExchangeServerVersion version);

        ExchangeDllCollection GetRequiredDllsInfo(GetRequiredDllsInfoRequest request);

        void CopyRequiredDlls(ExchangeDllCollection requiredDlls, ExchangeServerVersion version, BaseCredentials credentials);

        ExchangeDllFileCollection DownloadRequiredDlls(string exchangeVersion);

        /// <summary>
        /// The search runs as a background job. Its progress is read with GetSearchStatus, and it
        /// can be ended with StopSearch, both keyed by database and search job id.
        /// </summary>
        IBackgroundJob StartSearch(MrSearchJobRequest request);

        MrSearchStatus GetSearchStatus(Guid databaseId, Guid searchJobId);

        void StopSearch(Guid databaseId, Guid searchJobId);

        GetSearchResultsResponse GetFilteredSearchResultsByPage(MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber);

        MrFoundItemCollection GetAllSearchResultsReduced(Guid searchJobId);

        MrRestoreSession CreateRestoreSession(string displayName, BaseCredentials credentials);

        MrRestoreSessionCollection GetRestoreSessions();

        void RemoveRestoreSession(Guid restoreSessionId);

        MapiProfileCollection GetMapiProfiles(Guid restoreSessionId);

        AddressBookEntryCollection GetGlobalAddressBook(Guid restoreSessionId, string profileName);

        IBackgroundJob StartRestore(MrRestoreJobRequest request);

        MrRestoreStatus GetRestoreStatus(Guid restoreJobId);

        /// <summary>
        /// Unlike StartRestore, which hands back a job, this takes a cancellation token and returns
        /// an MrRestoreStatus to the caller.
        /// </summary>
        MrRestoreStatus PerformRestore(MrRestoreJobRequest request, CancellationToken cancellationToken);

        void ContinueRestore(Guid restoreJobId);
    }
}
