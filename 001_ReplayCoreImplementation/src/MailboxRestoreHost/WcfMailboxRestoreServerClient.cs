/*
 * A typed WCF proxy: each operation of IWcfMailboxRestoreServer is offered as a blocking call and
 * as a Begin/End pair, and every one of them only hands its arguments to the channel that
 * ClientBase builds and returns the reply unchanged. The client keeps no state beyond that
 * channel, so any order the calls must follow is enforced by the server. What ties the calls
 * together is the ids the caller passes: a search Guid links StartSearch to its status, results
 * and stop calls, and a restore job Guid links the status, stop and continue calls.
 */
namespace MailboxRestoreHost
{
    /// <summary>
    /// The WCF client of the mailbox restore host's server, a process of its own that reads Exchange databases.
    /// </summary>
    public partial class WcfMailboxRestoreServerClient : System.ServiceModel.ClientBase<IWcfMailboxRestoreServer>, IWcfMailboxRestoreServer
    {
        /// <summary>
        /// Takes the endpoint for this contract from the application's configuration; ClientBase
        /// throws when configuration has no such endpoint or has more than one.
        /// </summary>
        public WcfMailboxRestoreServerClient()
        {
        }

        /// <summary>
        /// Picks the named endpoint element from configuration, which is needed when several
        /// endpoints serve the same contract.
        /// </summary>
        public WcfMailboxRestoreServerClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        /// <summary>
        /// Builds the client from code alone, with the given binding and address and no
        /// configuration.
        /// </summary>
        public WcfMailboxRestoreServerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Passes the culture as a numeric locale id, the value CultureInfo.LCID returns, rather
        /// than as a culture name.
        /// </summary>
        public void SetCurrentCulture(int newLcid)
        {
            // ClientBase creates and opens the channel on first use; once it has faulted, for
            // instance after a communication error, this client cannot be reused and a new one has
            // to be made.
            base.Channel.SetCurrentCulture(newLcid);
        }

        /// <summary>
        /// Returns at once; callback runs when the reply arrives, and asyncState comes back as
        /// IAsyncResult.AsyncState for the caller's own use.
        /// </summary>
        public System.IAsyncResult BeginSetCurrentCulture(int newLcid, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginSetCurrentCulture(newLcid, callback, asyncState);
        }

        /// <summary>
        /// Takes only the IAsyncResult that BeginSetCurrentCulture returned, waits if the call is
        /// still running and rethrows any error of the call; the same pairing holds for every
        /// Begin/End pair below.
        /// </summary>
        public void EndSetCurrentCulture(System.IAsyncResult result)
        {
            base.Channel.EndSetCurrentCulture(result);
        }

        /// <summary>
        /// Sends the database file path, its log and system folders and the file's Exchange version
        /// as plain values, so the paths are read in the server's process, not in this one.
        /// </summary>
        public void OpenDatabase(string databasePath, string logsPath, string systemPath, MailboxRestore.Contracts.Common.EdbFileVersion exchangeVersion)
        {
            base.Channel.OpenDatabase(databasePath, logsPath, systemPath, exchangeVersion);
        }

        public System.IAsyncResult BeginOpenDatabase(string databasePath, string logsPath, string systemPath, MailboxRestore.Contracts.Common.EdbFileVersion exchangeVersion, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginOpenDatabase(databasePath, logsPath, systemPath, exchangeVersion, callback, asyncState);
        }

        public void EndOpenDatabase(System.IAsyncResult result)
        {
            base.Channel.EndOpenDatabase(result);
        }

        /// <summary>
        /// The array is a deserialized copy of the server's reply, so changing it does not touch
        /// anything on the server.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.MrMailbox[] GetMailboxes()
        {
            return base.Channel.GetMailboxes();
        }

        public System.IAsyncResult BeginGetMailboxes(System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetMailboxes(callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.MrMailbox[] EndGetMailboxes(System.IAsyncResult result)
        {
            return base.Channel.EndGetMailboxes(result);
        }

        /// <summary>
        /// Takes a mailbox number, a long, as the key of the mailbox whose folders are listed.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.MrFolder[] GetFolders(long mailboxNumber)
        {
            return base.Channel.GetFolders(mailboxNumber);
        }

        public System.IAsyncResult BeginGetFolders(long mailboxNumber, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetFolders(mailboxNumber, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.MrFolder[] EndGetFolders(System.IAsyncResult result)
        {
            return base.Channel.EndGetFolders(result);
        }

        /// <summary>
        /// Returns one page of the items the filter matches: folderItemsPerPage sets the page size
        /// and pageNumber selects the page, and the reply comes wrapped in GetFolderItemsResponse
        /// rather than as a bare array.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.GetFolderItemsResponse GetFilteredMrFolderItemsByPage(Replay.Core.Contracts.MailboxRestore.MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber)
        {
            return base.Channel.GetFilteredMrFolderItemsByPage(filter, folderItemsPerPage, pageNumber);
        }

        public System.IAsyncResult BeginGetFilteredMrFolderItemsByPage(Replay.Core.Contracts.MailboxRestore.MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetFilteredMrFolderItemsByPage(filter, folderItemsPerPage, pageNumber, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.GetFolderItemsResponse EndGetFilteredMrFolderItemsByPage(System.IAsyncResult result)
        {
            return base.Channel.EndGetFilteredMrFolderItemsByPage(result);
        }

        /// <summary>
        /// The caller chooses searchTaskId, and the same Guid is what GetSearchStatus, StopSearch
        /// and GetAllSearchResultsReduced take to name this search. Nothing is returned here, so
        /// progress and results arrive only through those later calls.
        /// </summary>
        public void StartSearch(Replay.Core.Contracts.MailboxRestore.Search.MrSearchParameters parameters, System.Guid searchTaskId)
        {
            base.Channel.StartSearch(parameters, searchTaskId);
        }

        public System.IAsyncResult BeginStartSearch(Replay.Core.Contracts.MailboxRestore.Search.MrSearchParameters parameters, System.Guid searchTaskId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginStartSearch(parameters, searchTaskId, callback, asyncState);
        }

        public void EndStartSearch(System.IAsyncResult result)
        {
            base.Channel.EndStartSearch(result);
        }

        /// <summary>
        /// Polled with the Guid given to StartSearch; each call is a separate request to the
        /// server.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.Search.MrSearchStatus GetSearchStatus(System.Guid searchTaskId)
        {
            return base.Channel.GetSearchStatus(searchTaskId);
        }

        public System.IAsyncResult BeginGetSearchStatus(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetSearchStatus(searchTaskId, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.Search.MrSearchStatus EndGetSearchStatus(System.IAsyncResult result)
        {
            return base.Channel.EndGetSearchStatus(result);
        }

        /// <summary>
        /// Names the search by the same Guid that StartSearch received.
        /// </summary>
        public void StopSearch(System.Guid searchTaskId)
        {
            base.Channel.StopSearch(searchTaskId);
        }

        public System.IAsyncResult BeginStopSearch(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginStopSearch(searchTaskId, callback, asyncState);
        }

        public void EndStopSearch(System.IAsyncResult result)
        {
            base.Channel.EndStopSearch(result);
        }

        /// <summary>
        /// Pages over found items the same way GetFilteredMrFolderItemsByPage pages over folder
        /// items, with foundItemsPerPage as the page size.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.Search.GetSearchResultsResponse GetFilteredSearchResultsByPage(Replay.Core.Contracts.MailboxRestore.Search.MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber)
        {
            return base.Channel.GetFilteredSearchResultsByPage(filter, foundItemsPerPage, pageNumber);
        }

        public System.IAsyncResult BeginGetFilteredSearchResultsByPage(Replay.Core.Contracts.MailboxRestore.Search.MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetFilteredSearchResultsByPage(filter, foundItemsPerPage, pageNumber, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.Search.GetSearchResultsResponse EndGetFilteredSearchResultsByPage(System.IAsyncResult result)
        {
            return base.Channel.EndGetFilteredSearchResultsByPage(result);
        }

        /// <summary>
        /// Returns the found items of one search in a single array with no paging, unlike
        /// GetFilteredSearchResultsByPage.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.Search.MrFoundItem[] GetAllSearchResultsReduced(System.Guid searchTaskId)
        {
            return base.Channel.GetAllSearchResultsReduced(searchTaskId);
        }

        public System.IAsyncResult BeginGetAllSearchResultsReduced(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetAllSearchResultsReduced(searchTaskId, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.Search.MrFoundItem[] EndGetAllSearchResultsReduced(System.IAsyncResult result)
        {
            return base.Channel.EndGetAllSearchResultsReduced(result);
        }

        /// <summary>
        /// Sends the whole job request and returns nothing; the job is addressed afterwards by the
        /// restoreJobId Guid that GetRestoreStatus, StopRestore and ContinueRestore take.
        /// </summary>
        public void StartRestore(Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreJobRequest request)
        {
            base.Channel.StartRestore(request);
        }

        public System.IAsyncResult BeginStartRestore(Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreJobRequest request, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginStartRestore(request, callback, asyncState);
        }

        public void EndStartRestore(System.IAsyncResult result)
        {
            base.Channel.EndStartRestore(result);
        }

        /// <summary>
        /// Each call is a fresh request for the job named by restoreJobId.
        /// </summary>
        public Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreStatus GetRestoreStatus(System.Guid restoreJobId)
        {
            return base.Channel.GetRestoreStatus(restoreJobId);
        }

        public System.IAsyncResult BeginGetRestoreStatus(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetRestoreStatus(restoreJobId, callback, asyncState);
        }

        public Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreStatus EndGetRestoreStatus(System.IAsyncResult result)
        {
            return base.Channel.EndGetRestoreStatus(result);
        }

        /// <summary>
        /// Takes the same job Guid as GetRestoreStatus and ContinueRestore.
        /// </summary>
        public void StopRestore(System.Guid restoreJobId)
        {
            base.Channel.StopRestore(restoreJobId);
        }

        public System.IAsyncResult BeginStopRestore(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginStopRestore(restoreJobId, callback, asyncState);
        }

        public void EndStopRestore(System.IAsyncResult result)
        {
            base.Channel.EndStopRestore(result);
        }

        /// <summary>
        /// Addresses the job by the same Guid that StopRestore and GetRestoreStatus take.
        /// </summary>
        public void ContinueRestore(System.Guid restoreJobId)
        {
            base.Channel.ContinueRestore(restoreJobId);
        }

        public System.IAsyncResult BeginContinueRestore(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginContinueRestore(restoreJobId, callback, asyncState);
        }

        public void EndContinueRestore(System.IAsyncResult result)
        {
            base.Channel.EndContinueRestore(result);
        }
    }
}
