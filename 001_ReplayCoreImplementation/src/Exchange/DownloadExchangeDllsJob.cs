/*
 * Copies a set of Exchange DLL files from a protected machine to Core-side paths, choosing one of
 * two transfer routes by agent type. Hyper-V and ESX virtual machine agents use WMI, and other
 * agents use the agent's own file-transfer client. The file-transfer route downloads the files in
 * parallel, with one downloader per file. The WMI route finds or creates an "ApplicationSupport"
 * share on the remote machine, has WMI copy each DLL into it, copies from the UNC path with
 * File.Copy, and then deletes the share. Both routes add one ProgressItem per file to a shared
 * list, and OnProgress sums that list into the job's progress.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Common.Implementation.Exchange;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.VSphere;
using Replay.Localization.Base.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Exchange
{
	/// <summary>
	/// Downloads Exchange dlls from the agent.
	/// </summary>
	[BackgroundJobStaticInfo(BackgroundJobType.DownloadExchangeDllsJob, IsCancelable = true, JobProgressUnitName = "bytes")]
	public sealed class DownloadExchangeDllsJob : BackgroundJob, IDownloadExchangeDllsJob
	{
		/// <summary>
		/// Written from several worker threads during the parallel download and read under a read
		/// lock in OnProgress; it ends up holding one entry per requested file.
		/// </summary>
		private readonly ConcurrentList<ProgressItem> _progressItems = new ConcurrentList<ProgressItem>();

		#region ctors

		/// <summary>
		/// Initializes a new instance of the <see cref="DownloadExchangeDllsJob"/> class.
		/// </summary>
		/// <param name="request">The request.</param>
		public DownloadExchangeDllsJob(DownloadExchangeDllsJobRequest request)
			: base(request)
		{
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the request.
		/// </summary>
		/// <value>
		/// The request.
		/// </value>
		public new DownloadExchangeDllsJobRequest Request
		{
			// The cast holds because the only constructor passes a DownloadExchangeDllsJobRequest
			// to the base.
			get { return (DownloadExchangeDllsJobRequest)base.Request; }
		}

		#endregion

		#region External dependencies

		/// <summary>
		/// Gets or sets the agents provider.
		/// </summary>
		/// <value>
		/// The agents provider.
		/// </value>
		[ExternalDependency]
		public IAgentsProvider AgentsProvider { get; set; }

		/// <summary>
		/// Gets or sets the file downloader factory.
		/// </summary>
		/// <value>
		/// The file downloader factory.
		/// </value>
		[ExternalDependency]
		public IFileDownloaderFactory FileDownloaderFactory { get; set; }

		/// <summary>
		/// Gets or sets the metadata cache service.
		/// </summary>
		/// <value>
		/// The metadata cache service.
		/// </value>
		[ExternalDependency]
		public IMetadataCacheService MetadataCacheService { get; set; }

		/// <summary>
		/// Gets or sets the network mapper.
		/// </summary>
		/// <value>
		/// The network mapper.
		/// </value>
		[ExternalDependency]
		public INetworkShareMapper NetworkMapper { get; set; }
		#endregion

		#region BackgroundJob implementation

		protected override Action JobActionInternal
		{
			get { return DoJobInternal; }
		}

		protected override void InitializeJobInternal()
		{
			// The summary names the agent by the display name of the protected agent found under
			// RealAgentId.
			Summary = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.DownloadingMSExchangeLibrariesFromProtectedMachine,
				AgentsProvider.ProtectedAgents[Request.RealAgentId].DisplayName);
		}

		#endregion

        #region Dispose

        protected override void Dispose(bool disposing)
		{
			// The list is disposed before the base class so its lock is released along with the
			// job.
			_progressItems.Dispose();
			base.Dispose(disposing);
		}
		#endregion

		#region Internals

		private void DoJobInternal()
		{
            var protectedAgent = AgentsProvider.ProtectedAgents[Request.RealAgentId];
			// Virtual machine agents are reached through WMI, not through the agent's
			// file-transfer client.
			var downloadingViaWmi = protectedAgent is HyperVVirtualMachineAgent || protectedAgent is EsxVirtualMachineAgent;
            if (downloadingViaWmi)
            {
				RemoteWmiDownloadWorker(protectedAgent);
            }
            else
            {
				FileTransmitWorker(protectedAgent);
            }
        }

        private void FileTransmitWorker(IProtectedAgent agent)
        {
            IAgentClient client = agent.GetAgentClient();
            // The as-cast yields null when the agent client cannot serve file downloads, which is
            // turned into an InvalidOperationException.
            IFileDownloadTarget downloadClient = client as IFileDownloadTarget;
            if (downloadClient == null)
            {
                throw new InvalidOperationException(ExchangeLocalization.DownloadClientIsNull);
            }

            FileNameDictionary realDlls = Request.DllsToDownload;
            var parallelOptions = new ParallelOptions { CancellationToken = CancellationToken };
            // Each entry maps a remote file name (key) to a local destination path (value); the
            // cancellation token stops new iterations from being started.
            Parallel.ForEach(realDlls, parallelOptions, (fileItem) =>
            {
                var request = new FileTransmitRequest { FileName = fileItem.Key };
                var progressItem = new ProgressItem();

                // The item is registered before the download begins, so OnProgress has a full list
                // only after every file has started.
                _progressItems.Add(progressItem);
                IFileDownloader fileDownloader = FileDownloaderFactory.Create(downloadClient);
                Task task = fileDownloader.StartDownloadFile(request, fileItem.Value, CancellationToken, (progress, total) =>
                {
                    progressItem.Progress = progress;
                    progressItem.TotalWork = total;
                    OnProgress();
                });

                // Blocking here keeps Parallel.ForEach from returning until every download has
                // finished; a faulted task throws from Wait and is rethrown by Parallel.ForEach as
                // an AggregateException.
                task.Wait();
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cannot throw in finally, but need to catch all exceptions and log them")]
        private void RemoteWmiDownloadWorker(IProtectedAgent agent)
        {
            // The WMI route requires an agentless client and fails with the same message as the
            // file-transfer route otherwise.
            var client = agent.GetAgentClient() as IAgentlessClient;
            if (client == null)
            {
                throw new InvalidOperationException(ExchangeLocalization.DownloadClientIsNull);
            }

            MetadataCredentials credentials = agent.Configuration.ProtectionSettings.Get().MetadataCredentials;
            // The wrapper uses the agent's default metadata credentials, and its UserName and
            // Password are later used to authenticate the UNC path.
            IWmiWrapper wmiWrapper = client.GetDefaultWmiWrapper(credentials.DefaultCredentials);

            string copyFrom;
            try
            {
                // An existing share is reused, and copyFrom becomes its local path on the remote
                // machine.
                ShareFolder applicationSupportDir = wmiWrapper.EnumShares().FirstOrDefault(folder => folder.Name.Equals("ApplicationSupport"));

                if (applicationSupportDir == null)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // With no share present, a folder is created under the remote TEMP value and
                    // then shared.
                    string tempDir = wmiWrapper.GetValue("TEMP");
                    if (String.IsNullOrWhiteSpace(tempDir))
                    {
                        Logger.Error(ExchangeLocalization.CouldnotGetRemoteTempFolder);
                        throw new WmiException(ExchangeLocalization.CouldnotGetRemoteTempFolder);
                    }

                    CancellationToken.ThrowIfCancellationRequested();
                    uint processId = wmiWrapper.CreateFolder(tempDir, "ApplicationSupport");
                    // A nonzero process id means folder creation runs as a remote process; waiting
                    // for it ensures the folder exists before the share is created.
                    if (processId != 0)
                    {
                        wmiWrapper.WaitProcess(processId, CancellationToken);
                    }

                    CancellationToken.ThrowIfCancellationRequested();
                    string remoteLocalPathForShare = Path.Combine(tempDir, "ApplicationSupport");
                    wmiWrapper.CreateShare(remoteLocalPathForShare, "ApplicationSupport");
                    copyFrom = remoteLocalPathForShare;
                }
                else
                {
                    copyFrom = applicationSupportDir.Path;
                }

                // The UNC path always uses the share name, whether the share was reused or just
                // created.
                string remotePathLocation = String.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", wmiWrapper.HostName, "ApplicationSupport");
                CopyRemoteDlls(agent, wmiWrapper, remotePathLocation, copyFrom);
            }
            finally
            {
                try
                {
                    // The share is deleted even when it existed beforehand; a failure here is only
                    // logged so it does not replace an exception from the try block.
                    wmiWrapper.DeleteShare("ApplicationSupport");
                }
                catch (Exception ex)
                {
                    Logger.WarnException(ex, ex.Message);
                }
            }
        }

        private void CopyRemoteDlls(IProtectedAgent agent, IWmiWrapper wmiWrapper, string remotePathLocation, string remoteLocalPath)
        {
            try
            {
                CancellationToken.ThrowIfCancellationRequested();
                // An authentication failure is only traced; if access is then denied, File.Copy
                // fails and the error surfaces as a WmiException.
                TryAuthenticateNetworkPath(remotePathLocation, wmiWrapper.UserName, wmiWrapper.Password);

                ExchangeMetadata metadata = ((Core.Contracts.Agents.IAgent)agent).GetMetadata(CancellationToken).ExchangeMetadata;
                // CheckBinFolder may append \bin to the install path before any file name is
                // resolved against it.
                CheckBinFolder(metadata);

                foreach (var fileItem in Request.DllsToDownload)
                {
                    // WMI copies the DLL from the Exchange installation into the shared folder,
                    // and the returned size becomes this file's TotalWork.
                    ulong fileSize = wmiWrapper.CopyFile(ExchangeDllResolver.ResolveFileName(fileItem.Key, metadata), Path.Combine(remoteLocalPath, fileItem.Key));

                    // The item is added only after the remote copy, so the totals stay unsummed
                    // until the last file reaches this point.
                    var progressItem = new ProgressItem { Progress = 0, TotalWork = fileSize };
                    _progressItems.Add(progressItem);
                    string fromFile = Path.Combine(remotePathLocation, fileItem.Key);
                    CancellationToken.ThrowIfCancellationRequested();
                    File.Copy(fromFile, fileItem.Value, true);
                    // Progress for a file jumps from 0 straight to its full size, because
                    // File.Copy reports nothing in between.
                    progressItem.Progress = fileSize;
                    OnProgress();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged; any other error is wrapped in a WmiException
                // that keeps the original as its inner exception.
                throw;
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, ex.Message);
                throw new WmiException(ex.Message, ex);
            }
            finally
            {
                // The network mapping is undone whether the copy succeeded, failed or was
                // cancelled.
                NetworkMapper.UnmapNetworkPath(remotePathLocation);
            }
        }

        private void OnProgress()
        {
            using (_progressItems.LockForRead())
            {
                // Job progress changes only when every file has an item and none has TotalWork 0.
                // For example, with 3 files and 2 items nothing is updated.
                if (_progressItems.Count == Request.DllsToDownload.Count)
                {
                    if (!_progressItems.Any(x => x.TotalWork == 0))
                    {
                        // For example, items of 100/400 and 50/200 bytes give TotalWork 600 and
                        // Progress 150.
                        TotalWork = (ulong)_progressItems.Sum(x => (long)x.TotalWork);
                        Progress = (ulong)_progressItems.Sum(x => (long)x.Progress);
                    }
                }
            }
        }

        private static void CheckBinFolder(ExchangeMetadata metadata)
        {
            // Missing server data or an empty install path makes the DLL locations unresolvable,
            // so the job stops here.
            if (metadata.ExchangeServer == null || String.IsNullOrEmpty(metadata.ExchangeServer.InstallPath))
            {
                throw new InvalidOperationException(ExchangeLocalization.ExchangeMetadataIsUnavailable);
            }

            // For example, C:\Exchange becomes C:\Exchange\bin, while C:\Exchange\BIN is left
            // unchanged because the comparison ignores case.
            if (!metadata.ExchangeServer.InstallPath.EndsWith("\\bin", StringComparison.OrdinalIgnoreCase))
            {
                metadata.ExchangeServer.InstallPath += "\\bin";
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private void TryAuthenticateNetworkPath(string path, string userName, string password)
        {
            try
            {
                // Any exception is swallowed and traced, so a mapping failure does not stop the
                // job by itself.
                NetworkMapper.AuthenticateNetworkPath(path, userName, password);
            }
            catch (Exception ex)
            {
                string logMessage = String.Format(CultureInfo.InvariantCulture, "Error connecting to network location '{0}' : {1}", path, ex.Message);
                Logger.TraceException(ex, logMessage);
            }
        }


		/// <summary>
		/// Holds the byte counters for one file; a TotalWork of 0 means that file's size is not
		/// known yet.
		/// </summary>
		class ProgressItem
		{
			public ulong Progress { get; set; }
			public ulong TotalWork { get; set; }
		}

		#endregion
	}
}
