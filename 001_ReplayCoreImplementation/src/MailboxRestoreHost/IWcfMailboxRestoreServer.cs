namespace MailboxRestoreHost {
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="MailboxRestoreHost", ConfigurationName="MailboxRestoreHost.IWcfMailboxRestoreServer")]
    public interface IWcfMailboxRestoreServer {

        /// <summary>
        /// <para>PURPOSE: To set current culture.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/SetCurrentCulture", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/SetCurrentCultureResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/SetCurrentCultureFaultExceptionDetailsFa" +
            "ult", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void SetCurrentCulture(int newLcid);

        /// <summary>
        /// <para>PURPOSE: To begin setting current culture.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/SetCurrentCulture", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/SetCurrentCultureResponse")]
        System.IAsyncResult BeginSetCurrentCulture(int newLcid, System.AsyncCallback callback, object asyncState);

        /// <summary>
        /// <para>PURPOSE: To end setting current culture.</para>
        /// </summary>
        void EndSetCurrentCulture(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To open database.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/OpenDatabase", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/OpenDatabaseResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/OpenDatabaseFaultExceptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void OpenDatabase(string databasePath, string logsPath, string systemPath, MailboxRestore.Contracts.Common.EdbFileVersion exchangeVersion);
        
        /// <summary>
        /// <para>PURPOSE: To begin opening database.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/OpenDatabase", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/OpenDatabaseResponse")]
        System.IAsyncResult BeginOpenDatabase(string databasePath, string logsPath, string systemPath, MailboxRestore.Contracts.Common.EdbFileVersion exchangeVersion, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end opening database.</para>
        /// </summary>
        void EndOpenDatabase(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get mailboxes.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetMailboxes", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetMailboxesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetMailboxesFaultExceptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.MrMailbox[] GetMailboxes();
        
        /// <summary>
        /// <para>PURPOSE: To begin request of mailboxes.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetMailboxes", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetMailboxesResponse")]
        System.IAsyncResult BeginGetMailboxes(System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end processing the request of mailboxes.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.MrMailbox[] EndGetMailboxes(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get folders.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFolders", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFoldersResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFoldersFaultExceptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.MrFolder[] GetFolders(long mailboxNumber);
        
        /// <summary>
        /// <para>PURPOSE: To begin request of folders.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFolders", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFoldersResponse")]
        System.IAsyncResult BeginGetFolders(long mailboxNumber, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end processing request of folders.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.MrFolder[] EndGetFolders(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get the filtered folder items by page.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredMrFolderItemsByPage", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredMrFolderItemsByPageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredMrFolderItemsByPageFaultExceptionDetailsFa" +
            "ult", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.GetFolderItemsResponse GetFilteredMrFolderItemsByPage(Replay.Core.Contracts.MailboxRestore.MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber);
        
        /// <summary>
        /// <para>PURPOSE: To begin getting the filtered folder items by page.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredMrFolderItemsByPage", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredMrFolderItemsByPageResponse")]
        System.IAsyncResult BeginGetFilteredMrFolderItemsByPage(Replay.Core.Contracts.MailboxRestore.MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end getting the filtered folder items by page.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.GetFolderItemsResponse EndGetFilteredMrFolderItemsByPage(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To start search.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartSearch", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StartSearchResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartSearchFaultExceptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void StartSearch(Replay.Core.Contracts.MailboxRestore.Search.MrSearchParameters parameters, System.Guid searchTaskId);
        
        /// <summary>
        /// <para>PURPOSE: To begin starting the search.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartSearch", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StartSearchResponse")]
        System.IAsyncResult BeginStartSearch(Replay.Core.Contracts.MailboxRestore.Search.MrSearchParameters parameters, System.Guid searchTaskId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end starting a search.</para>
        /// </summary>
        void EndStartSearch(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get a search status.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetSearchStatus", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetSearchStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetSearchStatusFaultExceptionDetailsFaul" +
            "t", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.Search.MrSearchStatus GetSearchStatus(System.Guid searchTaskId);
        
        /// <summary>
        /// <para>PURPOSE: To begin getting of a search status.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetSearchStatus", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetSearchStatusResponse")]
        System.IAsyncResult BeginGetSearchStatus(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end getting a search status.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.Search.MrSearchStatus EndGetSearchStatus(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To stop a search.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopSearch", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StopSearchResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopSearchFaultExceptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void StopSearch(System.Guid searchTaskId);
        
        /// <summary>
        /// <para>PURPOSE: To begin stopping search.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopSearch", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StopSearchResponse")]
        System.IAsyncResult BeginStopSearch(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end stopping a search.</para>
        /// </summary>
        void EndStopSearch(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get the filtered search results by page.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredSearchResultsByPage", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredSearchResultsByPageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredSearchResultsByPageFaultExce" +
            "ptionDetailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.Search.GetSearchResultsResponse GetFilteredSearchResultsByPage(Replay.Core.Contracts.MailboxRestore.Search.MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber);
        
        /// <summary>
        /// <para>PURPOSE: To begin getting filtered search results by page.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredSearchResultsByPage", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetFilteredSearchResultsByPageResponse")]
        System.IAsyncResult BeginGetFilteredSearchResultsByPage(Replay.Core.Contracts.MailboxRestore.Search.MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end getting filtered search results by page.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.Search.GetSearchResultsResponse EndGetFilteredSearchResultsByPage(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get all search results reduced.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetAllSearchResultsReduced", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetAllSearchResultsReducedResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetAllSearchResultsReducedFaultExceptionD" +
            "etailsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.Search.MrFoundItem[] GetAllSearchResultsReduced(System.Guid searchTaskId);
        
        /// <summary>
        /// <para>PURPOSE: To begin getting all search results reduced.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetAllSearchResultsReduced", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetAllSearchResultsReducedResponse")]
        System.IAsyncResult BeginGetAllSearchResultsReduced(System.Guid searchTaskId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end getting all search results reduced.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.Search.MrFoundItem[] EndGetAllSearchResultsReduced(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To start restore.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StartRestoreResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartRestoreFaultExceptionDetailsFaul" +
            "t", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void StartRestore(Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreJobRequest request);
        
        /// <summary>
        /// <para>PURPOSE: To begin starting restore.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StartRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StartRestoreResponse")]
        System.IAsyncResult BeginStartRestore(Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreJobRequest request, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end starting restore.</para>
        /// </summary>
        void EndStartRestore(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To get restore status.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetRestoreStatus", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetRestoreStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetRestoreStatusFaultExceptionDetai" +
            "lsFault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreStatus GetRestoreStatus(System.Guid restoreJobId);
        
        /// <summary>
        /// <para>PURPOSE: To begin getting restore status.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/GetRestoreStatus", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/GetRestoreStatusResponse")]
        System.IAsyncResult BeginGetRestoreStatus(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end getting restore status.</para>
        /// </summary>
        Replay.Core.Contracts.MailboxRestore.Restore.MrRestoreStatus EndGetRestoreStatus(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To stop restoring.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StopRestoreResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopRestoreFaultExceptionDetailsFau" +
            "lt", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void StopRestore(System.Guid restoreJobId);
        
        /// <summary>
        /// <para>PURPOSE: To begin stopping restoring.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/StopRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/StopRestoreResponse")]
        System.IAsyncResult BeginStopRestore(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end stopping restoring.</para>
        /// </summary>
        void EndStopRestore(System.IAsyncResult result);
        
        /// <summary>
        /// <para>PURPOSE: To continue the restore.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="MailboxRestoreHost/IWcfMailboxRestoreServer/ContinueRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/ContinueRestoreResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MailboxRestore.Contracts.Exceptions.FaultExceptionDetails), Action="MailboxRestoreHost/IWcfMailboxRestoreServer/ContinueRestoreFaultExceptionDetailsF" +
            "ault", Name="FaultExceptionDetails", Namespace="http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Exceptions")]
        void ContinueRestore(System.Guid restoreJobId);
        
        /// <summary>
        /// <para>PURPOSE: To begin continuing the restore.</para>
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="MailboxRestoreHost/IWcfMailboxRestoreServer/ContinueRestore", ReplyAction="MailboxRestoreHost/IWcfMailboxRestoreServer/ContinueRestoreResponse")]
        System.IAsyncResult BeginContinueRestore(System.Guid restoreJobId, System.AsyncCallback callback, object asyncState);
        
        /// <summary>
        /// <para>PURPOSE: To end continuing the restore.</para>
        /// </summary>
        void EndContinueRestore(System.IAsyncResult result);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="JobStatus", Namespace="http://schemas.datacontract.org/2004/07/Replay.Reporting.Contracts")]
    public enum JobStatus {
    
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Starting = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Completing = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Succeeded = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Canceled = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Waiting = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Pending = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Queued = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Paused = 10,
    }
}
