using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Microsoft.Http;

using Replay.Agent.Contracts;
using Replay.Agent.Contracts.DriverChangeLogs;
using Replay.Agent.Contracts.Exchange;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Agent.Contracts.Sql;
using Replay.Agent.Contracts.Oracle;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.CommonOS;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Deduplication;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Common.Contracts.Virtualization.HyperV;

using WCFClientBase;

using IAgentClient = Replay.Agent.Client.IAgentClient;

namespace Replay.Core.Implementation.Agents
{
    using System.Runtime.Caching;

    using Replay.Logging;

    /// <summary>
    /// Represents an agent client.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Yes-yes")]
    public class AgentClient : Replay.Core.Contracts.Agents.IAgentClient, IFileProtectionClient, IFileDownloadTarget
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Represents the generated agent client.
        /// </summary>
        private readonly IAgentClient _generatedAgentClient;

        /// <summary>
        /// Only the metadata and connection-check calls link this token. All other calls react only
        /// to the token their caller passes in.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        /// <summary>
        /// Represents the get cluster summary metadata task.
        /// </summary>
        private SingletonTask<AgentSummaryMetadata> _getClusterSummaryMetadataTask = new SingletonTask<AgentSummaryMetadata>();

        /// <summary>
        /// Represents the get current metadata task.
        /// </summary>
        private SingletonTask<AgentMetadata> _getCurrentMetadataTask = new SingletonTask<AgentMetadata>();

        /// <summary>
        /// Represents the get cluster metadata task.
        /// </summary>
        private SingletonTask<AgentMetadata> _getClusterMetadataTask = new SingletonTask<AgentMetadata>();

        /// <summary>
        /// Represents the get current summary metadata task.
        /// </summary>
        private SingletonTask<AgentSummaryMetadata> _getCurrentSummaryMetadataTask = new SingletonTask<AgentSummaryMetadata>();

        /// <summary>
        /// Represents the verify connect task.
        /// </summary>
        private SingletonTask<Guid> _verifyConnectTask = new SingletonTask<Guid>();

        /// <summary>
        /// Represents the verify connect with optional authentication task.
        /// </summary>
        private SingletonTask<Guid> _verifyConnectWithOptionalAuthenticationTask = new SingletonTask<Guid>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentClient" /> class.
        /// </summary>
        /// <param name="credentials">
        /// The credentials to use when connecting to the agent.
        /// </param>
        public AgentClient(AgentCredentials credentials,
                           IAgentClient generatedAgentClient,
                           CancellationToken shutdownCancellationToken)
        {
            _generatedAgentClient = generatedAgentClient;
            _shutdownCancellationToken = shutdownCancellationToken;

            // With null credentials the generated client keeps whatever credentials it was set up
            // with.
            if (credentials != null)
            {
                if (credentials.UseCoreServiceCredentials)
                {
                    // With core service credentials, the given user name and password are ignored,
                    // and the return skips setting specific credentials.
                    _generatedAgentClient.UseDefaultCredentials();
                    return;
                }
                NetworkCredential networkCredentials;

                if (!String.IsNullOrEmpty(credentials.UserName) &&
                    credentials.UserName.Contains("\\"))
                {
                    int index = credentials.UserName.IndexOf("\\", StringComparison.OrdinalIgnoreCase);

                    networkCredentials = new NetworkCredential(credentials.UserName.Substring(index + 1),
                                                               credentials.PasswordDecrypted,
                                                               credentials.UserName.Substring(0, index));
                }
                else
                {
                    // With no backslash the name goes through unchanged with no domain, and that
                    // includes a null or empty name.
                    networkCredentials = new NetworkCredential(credentials.UserName, credentials.PasswordDecrypted);
                }

                _generatedAgentClient.UseSpecificCredentials(networkCredentials);
            }
        }

        /// <summary>
        /// Gets the source of the agent.
        /// </summary>
        public Uri Uri
        {
            get { return _generatedAgentClient.Uri; }
        }

        /// <summary>
        /// Gets the generated agent client
        /// </summary>
        protected IAgentClient GeneratedAgentClient
        {
            get { return _generatedAgentClient; }
        }

        /// <summary>
        /// Gets the cancellation token to indicate whether the service is shutting down
        /// </summary>
        protected CancellationToken ShutdownCancellationToken
        {
            get { return _shutdownCancellationToken; }
        }

        /// <summary>
        /// Gets the transfer agent client.
        /// </summary>
        /// <returns>
        /// The transfer agent client.
        /// </returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual ITransferAgentClient GetTransferAgentClient()
        {
            return new TransferAgentClient(this);
        }

        /// <summary>
        /// Gets the transfer agent client usd for directly transferring to the target device.
        /// </summary>
        /// <returns>The transfer agent client for direct transfers.</returns>
        public IDirectToTargetTransferAgentClient GetDirectToTargetTransferAgentClient()
        {
            return new DirectToTargetTransferAgentClient(this);
        }

        /// <summary>
        /// Gets the cloud transfer agent client usd for directly transferring to the target device.
        /// </summary>
        /// <returns>The cloud transfer agent client for direct transfers.</returns>
        public ICloudTransferAgentClient GetCloudTransferAgentClient()
        {
            return new CloudTransferAgentClient(this);
        }

        /// <summary>
        /// Gets a list of volumes that can be snapshot
        /// </summary>
        /// <param name="snapshotTimeout">The timeout value for snapshot.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>
        /// The response from the agent client.
        /// </returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        /// <exception cref="TimeoutException">
        /// The call to GetWriters has timed out.  The timeoutSeconds value is from the client and assumes that
        /// the entire response is contained in a single chunk.
        /// </exception>
        /// <exception cref="WebException">
        /// The underlying WebRequest.GetResponse() throws this exception.
        /// </exception>
        public virtual GetVssWritersResponse GetWriters(TimeSpan snapshotTimeout, CancellationToken cancellationToken)
        {
            // The snapshot timeout replaces the client's connection and read/write timeouts only
            // for the duration of this call.
            return this.CallWithTimeout(
                () => _generatedAgentClient.ShadowCopyManagement.StartGetWriters(),
                snapshotTimeout,
                cancellationToken);
        }

        /// <summary>
        /// Takes the vss snapshot.
        /// </summary>
        /// <param name="snapshotTimeout">The timeout value for snapshot.</param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>
        /// <see cref="TakeSnapshotResponse"/>
        /// </returns>
        public virtual TakeSnapshotResponse TakeSnapshot(
            TimeSpan snapshotTimeout,
            TakeSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            return this.CallWithTimeout(
                () => _generatedAgentClient.TransferManagement.StartTakeSnapshot(request),
                snapshotTimeout,
                cancellationToken);
        }

        /// <summary>
        /// Takes the vss snapshot for direct transfer to the target device.
        /// </summary>
        /// <param name="snapshotTimeout">The timeout value for snapshot.</param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>
        /// <see cref="TakeSnapshotResponse"/>
        /// </returns>
        public TakeSnapshotResponse TakeSnapshotDirectToTarget(
            TimeSpan snapshotTimeout,
            TakeSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            return this.CallWithTimeout(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartTakeSnapshot(request),
                snapshotTimeout,
                cancellationToken);
        }

        /// <summary>
        /// Take the cloud snapshot.
        /// </summary>
        /// <param name="snapshotTimeout">The timeout value for snapshot.</param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>
        /// <see cref="TakeSnapshotResponse"/>
        /// </returns>
        public TakeSnapshotResponse TakeCloudSnapshot(
            TimeSpan snapshotTimeout,
            TakeSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            return this.CallWithTimeout(
                () => _generatedAgentClient.CloudTransferManagement.StartTakeSnapshot(request),
                snapshotTimeout,
                cancellationToken);
        }

        /// <summary>
        /// Deletes the vss snapshot from the agent for direct transfer to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        public virtual void DeleteSnapshotDirectToTarget(
            Guid snapshotSetId,
            DeleteSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            // Deletion for direct-to-target snapshots has no timeout override, unlike
            // DeleteSnapshot. Only the caller's token ends the wait.
            ExecuteWithCancellation(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartDeleteSnapshot(snapshotSetId.ToString(), request),
                cancellationToken);
        }

        /// <summary>
        /// Delete the vss snapshot from the cloud.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        public virtual void DeleteCloudSnapshot(
            Guid snapshotSetId,
            DeleteSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => _generatedAgentClient.CloudTransferManagement.StartDeleteSnapshot(snapshotSetId.ToString(), request),
                cancellationToken);
        }

        /// <summary>
        /// Keeps the session alive.
        /// </summary>
        public void KeepSessionAlive()
        {
            // This is a direct synchronous call with no cancellation. It runs under whatever
            // timeouts the generated client has at that moment.
            _generatedAgentClient.TransferManagement.KeepSessionAlive();
        }

        /// <summary>
        /// Keeps the cloud transfer session alive.
        /// </summary>
        public virtual void KeepCloudTransferSessionAlive()
        {
            _generatedAgentClient.CloudTransferManagement.KeepSessionAlive();
        }

        /// <summary>
        /// Keeps the destination transfer session alive.
        /// </summary>
        public virtual void KeepSessionAliveDirectToTarget()
        {
            _generatedAgentClient.TransferManagementDirectToTarget.KeepSessionAlive();
        }

        /// <summary>
        /// Deletes the vss snapshot from the agent.
        /// </summary>
        /// <param name="snapshotSetId">
        /// The vss snapshot set id.
        /// </param>
        /// <param name="deleteSnapshotTimeout">
        /// The timeout value for snapshot deletion.
        /// </param>
        /// <param name="request">The request options.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="VssSnapshotSetIdNotFoundException">
        /// The specified Vss snapshot set wasn't found.
        /// </exception>
        /// <exception cref="VssSnapshotSetIdInvalidFormatException">
        /// The specified Vss snapshot set has incorrect format.
        /// </exception>
        /// <exception cref="AccessDeniedException">
        /// Failed to connect to the agent with the specified credentials.
        /// Inner exceptions may be FaultException or FaultException of VssSnapshotErrorData
        /// </exception>
        /// <exception cref="TimeoutException">
        /// The call to DeleteSnapshot has timed out.  The timeoutSeconds value is from the client and assumes that
        /// the entire response is contained in a single chunk.
        /// </exception>
        /// <exception cref="WebException">
        /// The underlying WebRequest.GetResponse() throws this exception.
        /// </exception>
        public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            // The deletion timeout applies only while this call runs. The previous timeouts are
            // restored afterwards, even when the call fails.
            ExecuteWithTimeout(
                () => _generatedAgentClient.TransferManagement.StartDeleteSnapshot(snapshotSetId.ToString(), request),
                deleteSnapshotTimeout,
                cancellationToken);
        }

        /// <summary>
        /// The stream volume physical disks.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The stream with physical disks as text.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            // The caller owns the returned stream and has to dispose it.
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartStreamVolumePhysicalDisks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets volume physical disks.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The physical disks.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual VolumePhysicalDisksCollection GetVolumePhysicalDisks(
            Guid snapshotSetId,
            VolumeName volumeName,
            CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartGetVolumePhysicalDisks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets volume physical disks for specified snapshot registered for direct transfers to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The physical disks.</returns>
        public virtual VolumePhysicalDisksCollection GetVolumePhysicalDisksDirectToTarget(
            Guid snapshotSetId,
            VolumeName volumeName,
            CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () =>
                _generatedAgentClient.TransferManagementDirectToTarget.StartGetVolumePhysicalDisks(
                    snapshotSetId.ToString(),
                    volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets all shadow copy files with volumes for specified snapshot.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The shadow copy files.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartGetShadowCopyFile(snapshotSetId.ToString(), volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets driver metadata.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The driver metadata.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartGetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets driver metadata from snapshot registeded for direct transfers to the target device..
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The driver metadata.</returns>
        public DriverMetadata GetDriverMetadataDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartGetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets the stream that containes information about volume changed blocks.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The stream that represents the volume changed blocks.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartGetVolumeChangedBlocks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets the stream that containes information about volume changed blocks for the specified snapshot set id for direct transfer to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The stream that represents the volume changed blocks.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public Stream GetVolumeChangedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartGetVolumeChangedBlocks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets the stream that containes information about volume allocated blocks by the specified snapshot set.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The stream that represents the volume allocated blocks.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartGetVolumeAllocatedBlocks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Gets the stream that containes information about volume allocated blocks by the specified snapshot set for direct transfer to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The stream that represents the volume allocated blocks.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual Stream GetVolumeAllocatedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartGetVolumeAllocatedBlocks(
                        snapshotSetId.ToString(),
                        volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Computes hash for all ranges in a given stream.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="recordsOffsets">The stream to send offsets as well as get hashes.</param>
        /// <returns>The stream with pairs of offsets with hashes.</returns>
        /// <remarks>
        /// Stream has the following structure:
        /// offset + length pairs are located in the beginning;
        /// hashes (System.Guid) are located in the end of the stream.
        /// </remarks>
        public virtual HttpResponseMessage GetRecordsHash(Guid snapshotSetId, VolumeName volumeName, Stream recordsOffsets)
        {
            // Relative resolution keeps the base path only up to its last slash, so the agent Uri
            // needs a trailing slash or its last segment is replaced. The Guid is written in its
            // default hyphenated form, and the volume name is URL-encoded because it goes into a
            // path segment.
            var uri =
                new Uri(
                    this.Uri,
                    new Uri(
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "transfer/snapshots/{0}/volumes/{1}/blocks/checksum",
                            snapshotSetId,
                            volumeName.UrlEncode()),
                        UriKind.Relative));

            // The client is disposed when this method returns. The response returned from inside
            // the using block stays open, and the caller owns it.
            using (HttpClient client = SetupStreamingRequest(TimeSpan.FromMinutes(10)))
            {
                // The offsets stream is sent as the POST body, and a failed attempt resends it
                // from position 0, up to 7 attempts in all.
                return GetResponseWithRetry(client, uri, recordsOffsets, HttpMethod.POST);
            }
        }

        /// <summary>
        /// Sets the driver metadata.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="driverMetadata">The driver metadata.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual void SetDriverMetadata(
            Guid snapshotSetId,
            VolumeName volumeName,
            DriverMetadata driverMetadata,
            CancellationToken cancellationToken)
        {
            TimeSpan metadataAccessTimeout = new AgentTransferSettings().MetadataAccessTimeout;

            // The metadata access timeout comes from a new settings object created on each call,
            // and it applies only to this request.
            ExecuteWithTimeout(
                () => _generatedAgentClient.TransferManagement.StartSetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, driverMetadata),
                metadataAccessTimeout, cancellationToken);
        }

        /// <summary>
        /// Sets the driver metadata from snapshot registeded for direct transfers to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="driverMetadata">The driver metadata.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        public virtual void SetDriverMetadataDirectToTarget(
            Guid snapshotSetId,
            VolumeName volumeName,
            DriverMetadata driverMetadata,
            CancellationToken cancellationToken)
        {
            TimeSpan metadataAccessTimeout = new AgentTransferSettings().MetadataAccessTimeout;

            // Same per-call metadata access timeout as SetDriverMetadata.
            ExecuteWithTimeout(
                () => _generatedAgentClient.TransferManagementDirectToTarget.StartSetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, driverMetadata),
                metadataAccessTimeout, cancellationToken);
        }

        /// <summary>
        /// Disable or enable volume for specified snapshot set id.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name</param>
        /// <param name="enablement">The volume enablement.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartSetVolumeEnablement(
                        snapshotSetId.ToString(),
                        volumeName.GuidName,
                        enablement),
                cancellationToken);
        }

        /// <summary>
        /// Disable or enable volume for specified snapshot set id for direct transfers to the target device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="enablement">The volume enablement.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        public virtual void SetVolumeEnablementDirectToTarget(
            Guid snapshotSetId,
            VolumeName volumeName,
            VolumeEnablement enablement,
            CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () =>
                _generatedAgentClient.TransferManagementDirectToTarget.StartSetVolumeEnablement(
                    snapshotSetId.ToString(),
                    volumeName.GuidName,
                    enablement),
                cancellationToken);
        }

        /// <summary>
        /// Delete the csv and shadow data logs and mark the volume clean.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual void DeleteChangeLogsAndMarkCleanDirectToTarget(
            Guid snapshotSetId,
            VolumeName volumeName,
            CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () =>
                    _generatedAgentClient.TransferManagementDirectToTarget.StartDeleteChangeLogsAndMarkClean(
                        snapshotSetId.ToString(), volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// The set volume enablement.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="enablement">The enablement.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual void SetVolumeEnablement(VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            // This overload takes no snapshot set id and calls the global enablement operation
            // instead of the per-snapshot one.
            ExecuteWithCancellation(() =>
                _generatedAgentClient.TransferManagement.StartSetGlobalVolumeEnablement(
                    volumeName.GuidName,
                    enablement),
                cancellationToken);
        }

        /// <summary>
        /// Delete the csv and shadow data logs and mark the volume clean.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual void DeleteChangeLogsAndMarkClean(
            Guid snapshotSetId,
            VolumeName volumeName,
            CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartDeleteChangeLogsAndMarkClean(snapshotSetId.ToString(), volumeName.GuidName),
                cancellationToken);
        }

        /// <summary>
        /// Pre-check the incompatible products
        /// </summary>
        /// <param name="knownIncompatibleProducts">Incompatible products which the agent has already displayed</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>
        /// <see cref="IncompatibleProductCollection"/>
        /// </returns>
        public virtual IncompatibleProductCollection FindIncompatibleProducts(
            IncompatibleProductCollection knownIncompatibleProducts,
            CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.TransferManagement.StartFindIncompatibleProducts(knownIncompatibleProducts),
                cancellationToken);
        }

        /// <summary>
        /// Prechecks the incompatible products for direct transfer to the target device.
        /// </summary>
        /// <param name="knownIncompatibleProducts">Incompatible products which the agent has already displayed.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>Collection of incompattible products.</returns>
        public virtual IncompatibleProductCollection FindIncompatibleProductsDirectToTarget(
            IncompatibleProductCollection knownIncompatibleProducts,
            CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () =>
                _generatedAgentClient.TransferManagementDirectToTarget.StartFindIncompatibleProducts(
                    knownIncompatibleProducts),
                cancellationToken);
        }

        /// <summary>
        /// Connects to o3 e device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="connectionInfo">The parameters for connecting.</param>
        public void ConnectToO3EDevice(Guid snapshotSetId, O3EConnectionParameters connectionInfo)
        {
            _generatedAgentClient.TransferManagementDirectToTarget.ConnectToO3EDevice(snapshotSetId.ToString(), connectionInfo);
        }

        /// <summary>
        /// Connects to the cloud.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="connectionInfo">The parameters for connecting.</param>
        public virtual void ConnectToCloud(Guid snapshotSetId, CloudConnectionParameters connectionInfo)
        {
            _generatedAgentClient.CloudTransferManagement.ConnectToCloud(snapshotSetId.ToString(), connectionInfo);
        }

        /// <summary>
        /// Starts transferring data to o3 e device.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="transferInfo">The transfer information.</param>
        public void StartDataTransfer(Guid snapshotSetId, string volumeName, O3EVolumeTransferParameters transferInfo)
        {
            _generatedAgentClient.TransferManagementDirectToTarget.StartDataTransfer(snapshotSetId.ToString(), volumeName, transferInfo);
        }

        /// <summary>
        /// Starts the data transfer to the cloud appliance.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="transferInfo">The transfer info.</param>
        public virtual void StartDataTransfer(Guid snapshotSetId, string volumeName, CloudVolumeTransferParameters transferInfo)
        {
            _generatedAgentClient.CloudTransferManagement.StartDataTransfer(snapshotSetId.ToString(), volumeName, transferInfo);
        }

        /// <summary>
        /// Gets the data transfer progress.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <returns>Transfer progress info.</returns>
        public TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId)
        {
            return _generatedAgentClient.TransferManagementDirectToTarget.GetDataTransferProgress(snapshotSetId.ToString());
        }

        /// <summary>
        /// Gets the cloud data transfer progress.
        /// </summary>
        /// <param name="snapshotSetId">The snapshot set id.</param>
        /// <returns>Transfer progress info.</returns>
        public virtual TransferProgressInfo GetCloudDataTransferProgress(Guid snapshotSetId)
        {
            return _generatedAgentClient.CloudTransferManagement.GetDataTransferProgress(snapshotSetId.ToString());
        }

        /// <summary>
        /// Gets the individual snapshot bitmap.
        /// </summary>
        /// <param name="transferSessionId">Transfer session id.</param>
        /// <param name="volumeName">Name of the volume.</param>
        /// <returns>Replication information.</returns>
        public IBitmap GetWrittenIndividualSnapshotBitmap(Guid transferSessionId, string volumeName)
        {
            Stream bitmapStream = _generatedAgentClient.TransferManagementDirectToTarget.GetWrittenIndividualSnapshotBitmap(transferSessionId.ToString(), volumeName);

            // The bitmap starts with a size of 0 and is filled from the stream the agent returns.
            var bitmap = new SparseBitmap(0);
            bitmap.Load(bitmapStream);

            return bitmap;
        }

        /// <summary>
        /// Disables the volume logging.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual void DisableVolumeLogging(string volumeName, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => _generatedAgentClient.DriverChangeLogsManagement.StartDisableVolumeLogging(volumeName),
                cancellationToken);
        }

        /// <summary>
        /// Enumerates the driver change logs.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The path to change logs in case when transfer sessions are empty.</returns>
        public virtual ChangeLogsCollection EnumerateDriverChangeLogs(string volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation<ChangeLogsCollection>(
                () => _generatedAgentClient.DriverChangeLogsManagement.StartEnumerateDriverChangeLogs(volumeName),
                cancellationToken);
        }

        /// <summary>
        /// Deletes the driver change log file.
        /// </summary>
        /// <param name="volumeName">The volume name.</param>
        /// <param name="changeLogFile">The change log file.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual void DeleteDriverChangeLogFile(string volumeName, string changeLogFile, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => _generatedAgentClient.DriverChangeLogsManagement.StartDeleteDriverChangeLogFile(
                        volumeName,
                        changeLogFile),
                cancellationToken);
        }

        /// <summary>
        /// A client should always call this after getting any metadata
        /// </summary>
        /// <param name="metadataCredentials"></param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The agent metadata.</returns>
        public virtual AgentSummaryMetadata GetClusterSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Either service shutdown or the caller's token ends the wait. The linked source is
            // disposed once Execute returns.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _getClusterSummaryMetadataTask.Execute(() => _generatedAgentClient.AgentMetadataManagement.GetCurrentClusterSummary(metadataCredentials), linkedTokenSource.Token);
        }

        /// <summary>
        /// A client should always call this after getting any metadata
        /// </summary>
        /// <param name="metadataCredentials"></param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The agent metadata.</returns>
        public virtual AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Linked to the shutdown token like the other metadata queries. Each query keeps its
            // own SingletonTask field, so the different metadata kinds never share one.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _getCurrentMetadataTask.Execute(() => _generatedAgentClient.AgentMetadataManagement.GetCurrent(metadataCredentials), linkedTokenSource.Token);
        }

        /// <summary>
        /// Gets whether the current node is cluster or not. A client should always call this after any cluster invalidating action
        /// </summary>
        /// <param name="metadataCredentials"></param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>Cluster info. Null if the node is not clustered</returns>
        /// <exception cref="DiscoveryFailedException">Failed to resolve agent address.</exception>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public virtual AgentMetadata GetClusterMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Same linking as the other metadata queries: shutdown or caller cancellation stops
            // the wait.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _getClusterMetadataTask.Execute(() => _generatedAgentClient.AgentMetadataManagement.GetCurrentCluster(metadataCredentials), linkedTokenSource.Token);
        }

        /// <summary>
        /// A client should always call this after getting any metadata
        /// </summary>
        /// <param name="metadataCredentials"></param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The agent metadata.</returns>
        public virtual AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Same linking as the other metadata queries: shutdown or caller cancellation stops
            // the wait.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _getCurrentSummaryMetadataTask.Execute(() => _generatedAgentClient.AgentMetadataManagement.GetCurrentSummary(metadataCredentials), linkedTokenSource.Token);
        }

        /// <summary>
        /// Gets the agent features.
        /// </summary>
        /// <returns>The agent metadata.</returns>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        public AgentFeatures GetAgentFeatures()
        {
            return _generatedAgentClient.AgentMetadataManagement.GetAgentFeatures();
        }

        /// <summary>
        /// Verifies whether we are able to connect to the agent and authenticated successfully
        /// </summary>
        /// <param name="metadataCredentials"></param>
        /// <returns>The agent metadata.</returns>
        public virtual AgentMetadata VerifyCredentials(MetadataCredentials metadataCredentials)
        {
            return _generatedAgentClient.AgentMetadataManagement.VerifyCredentials(metadataCredentials);
        }

        /// <summary>
        /// Verifies whether we are able to connect to the agent and authenticated successfully
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The remote replay agent version.</returns>
        public virtual Guid VerifyConnect(CancellationToken cancellationToken)
        {
            // Connection checks are linked to service shutdown as well as to the caller's token.
            // The calls wrapped by CallWithCancellation and ExecuteWithCancellation use only the
            // caller's token.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _verifyConnectTask.Execute(() => _generatedAgentClient.AgentPairManagement.VerifyConnect(), linkedTokenSource.Token);
        }

        /// <summary>
        /// Verifies whether we are able to connect to the agent and authenticated successfully
        /// </summary>
        /// <param name="useNtlm">Whether to use NTLM (true) or Kerberos (false, default and same as not using this overload)</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>The remote replay agent version.</returns>
        public virtual Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken)
        {
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCancellationToken, cancellationToken))
                return _verifyConnectWithOptionalAuthenticationTask.Execute(() => _generatedAgentClient.AgentPairManagement.VerifyConnectWithOptionalAuthentication(useNtlm.ToString()), linkedTokenSource.Token);
        }

        /// <summary>
        /// Passes agent pairing settings to the agent
        /// </summary>
        /// <param name="agentPairingSettings">Pairing settings</param>
        /// <param name="cancellationToken">Cancellation token. Cancel it to free the client - it does not stop the client</param>
        /// <returns>Agent pairing result.</returns>
        public virtual AgentPairingResult Pair(AgentPairingSettings agentPairingSettings, CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => Task.Run<AgentPairingResult>(
                            () =>
                                {
                                    var result = _generatedAgentClient.AgentPairManagement.Pair(agentPairingSettings);
                                    _generatedAgentClient.AgentPairManagement.ResetConnection();
                                    return result;
                                })
                      .IgnoreExceptions(),
                cancellationToken);
        }

        /// <summary>
        /// Gets the agent pairing settings
        /// </summary>
        /// <returns>Agent pairing settings</returns>
        public virtual AgentPairingSettings GetPairingSettings()
        {
            return _generatedAgentClient.AgentPairManagement.GetPairingSettings();
        }

        /// <summary>
        /// Removes agent pairing
        /// </summary>
        public virtual void RemovePairing()
        {
            _generatedAgentClient.AgentPairManagement.RemovePairing();
        }

        /// <summary>
        /// Partition and format a disk to be a single NTFS partition using DISKPART from the snapshot specified to rollback
        /// </summary>
        /// <param name="request">Partition and format a disk to be a single NTFS partition using DISKPART from the snapshot specified to rollback.</param>
        /// <returns>Volume information of volume which created for rollback</returns>
        public virtual PartitionResponse PartitionDisks(PartitionRequest request)
        {
            return _generatedAgentClient.RollbackManagement.PartitionDisks(request);
        }

        /// <summary>
        /// Starts a rollback
        /// </summary>
        /// <param name="startRollbackRequest">Start rollback request.</param>
        public virtual void StartRollback(StartRollbackRequest startRollbackRequest)
        {
            _generatedAgentClient.RollbackManagement.StartRollback(startRollbackRequest);
        }

        /// <summary>
        /// Determines whether automatically acquiring replay engine address
        /// </summary>
        public virtual void DeterminateAutomaticallyAcquiringReplayEngineAddress()
        {
            _generatedAgentClient.RollbackManagement.DeterminateAutomaticallyAcquiringReplayEngineAddress();
        }

        /// <summary>
        /// Gets the agent's rollback mount/dismount status
        /// </summary>
        /// <returns>The current rollback status with exception if any</returns>
        public virtual RollbackMountDismountStatus GetRollbackMountDismountStatus()
        {
            return _generatedAgentClient.RollbackManagement.GetRollbackMountDismountStatus();
        }

        /// <summary>
        /// Returns the running rollback to its idle state
        /// </summary>
        public virtual void CancelRollback()
        {
            _generatedAgentClient.RollbackManagement.CancelRollback();
        }

        /// <summary>
        /// Get stream of the log file.
        /// </summary>
        /// <returns>The Agent log content .</returns>
        public Stream GetLog()
        {
            // The caller owns the returned log stream.
            return _generatedAgentClient.DiagnosticsManagement.GetLog();
        }

        /// <summary>
        /// Restart agent service only
        /// </summary>
        public void RestartService()
        {
            _generatedAgentClient.DiagnosticsManagement.RestartService();
        }

        /// <summary>
        /// Restart agent service host
        /// </summary>
        public void RestartServiceHost()
        {
            _generatedAgentClient.ServiceHostManagement.RestartOneWay();
        }

        /// <summary>
        /// Changes app-service is listening into another port
        /// </summary>
        /// <param name="portChangeRequest">New port, useream credentials and specifies whether or not to validate the connection.</param>
        public void ChangePort(AgentPortChangeRequest portChangeRequest)
        {
            _generatedAgentClient.AgentServiceHostManagement.ChangePort(portChangeRequest);
        }

        /// <summary>
        /// Gets Exchange dll file info.
        /// </summary>
        /// <param name="fileName">Exchange dll file name.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        /// <returns>Exchange dll file name and size.</returns>
        public FileInformation GetExchangeDllInfo(string fileName, CancellationToken cancellationToken)
        {
            return CallWithCancellation<FileInformation>(
                () => _generatedAgentClient.ExchangeManagement.StartGetExchangeDllInfo(fileName),
                cancellationToken);
        }

        /// <summary>
        /// Starts the process of a file transferring
        /// </summary>
        /// <param name="fileTransmitRequest">File transmit request.</param>
        /// <returns>Response file transmit response.</returns>
        public FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest fileTransmitRequest)
        {
            return _generatedAgentClient.ExchangeManagement.StartNewFileTransmitSession(fileTransmitRequest);
        }

        /// <summary>
        /// Continue process of a file transferring.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        /// <param name="bytesToRead">Number of bytes to read.</param>
        /// <returns>Stream.</returns>
        public Stream ContinueTransmitFile(Guid fileTransmitSessionId, uint bytesToRead)
        {
            return _generatedAgentClient.ExchangeManagement.ContinueTransmitFile(
                                                        fileTransmitSessionId.ToString(),
                                                        bytesToRead.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Ends the process of a file transferring.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        public void EndTransmitFile(Guid fileTransmitSessionId)
        {
            _generatedAgentClient.ExchangeManagement.EndTransmitFile(fileTransmitSessionId.ToString());
        }

        /// <summary>
        /// Cancels the process of a file transferring.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        public void CancelTransmitFile(Guid fileTransmitSessionId)
        {
            _generatedAgentClient.ExchangeManagement.CancelTransmitFile(fileTransmitSessionId.ToString());
        }

        /// <summary>
        /// Dismount all databases on the agent.
        /// </summary>
        /// <param name="remountDatabases">Defines a list of sources.</param>
        /// <remarks>Dismount all databases for Replay Exchange Management Snap-in without status.</remarks>
        public void StartDismountDatabases(RemountDatabases remountDatabases)
        {
            _generatedAgentClient.RollbackManagement.StartDismounting(remountDatabases);
        }

        /// <summary>
        /// Mounts all databases on the agent.
        /// </summary>
        /// <param name="remountDatabases">Defines a list of sources.</param>
        /// <remarks>Mounts all databases for Replay Exchange Management Snap-in without status.</remarks>
        public void StartMountDatabases(RemountDatabases remountDatabases)
        {
            _generatedAgentClient.RollbackManagement.StartMounting(remountDatabases);
        }

        /// <summary>
        /// Fixes Bootable for a cloned Exchange VM.
        /// </summary>
        /// <param name="fixBootRequest">See <see cref="FixBootRequest"/>.</param>
        public void FixBootable(FixBootRequest fixBootRequest)
        {
            _generatedAgentClient.RrcRollbackManagement.FixBootable(fixBootRequest);
        }

        /// <summary>
        /// Runs the Power Shell script from file.
        /// </summary>
        /// <param name="request">A request to run a Power Shell script.</param>
        /// <param name="cancellationToken">A cancellation token to gracefully cancel the task.</param>
        public virtual void RunPowerShellScriptFromFile(RunPowerShellScriptRequest request, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(
                () => Task.Run(() => _generatedAgentClient.PowerShellManagement.RunPowerShellScriptFromFile(request)),
                cancellationToken);
        }

        /// <summary>
        /// Gets a collection of deduplication jobs on the agent.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A collection of deduplication jobs.</returns>
        public DeduplicationJobInfoCollection GetCurrentDeduplicationJobs(CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                    () => _generatedAgentClient.AgentMetadataManagement.StartGetCurrentDeduplicationJobs(),
                    cancellationToken);
        }

        /// <summary>
        /// Executes the exchange server request on the agent.
        /// </summary>
        /// <param name="request">See <see cref="ExchangeServerCommandRequest"/>.</param>
        public void ExecuteExchangeServerRequest(ExchangeServerCommandRequest request)
        {
            _generatedAgentClient.ExchangeServerManagement.ExecuteExchangeServerCommand(request);
        }

        /// <summary>
        /// Gets the status of the exchange server command execution.
        /// </summary>
        /// <returns><see cref="ExchangeServerCommandStatus"/></returns>
        public ExchangeServerCommandStatus GetExchangeServerCommandStatus()
        {
            return _generatedAgentClient.ExchangeServerManagement.GetExchangeServerCommandStatus();
        }

        /// <summary>
        /// Cancels the exchange server command on the agent.
        /// </summary>
        public void CancelExchangeServerCommand()
        {
            _generatedAgentClient.ExchangeServerManagement.CancelExchangeServerCommand();
        }

        /// <summary>
        /// Starts the downtime attachability check.
        /// </summary>
        /// <param name="attachabilityCheckRequest">The attachability check instance credentials.</param>
        public void StartAttachabilityCheck(AttachabilityCheckRequest attachabilityCheckRequest)
        {
            _generatedAgentClient.SqlManagement.StartAttachabilityCheck(attachabilityCheckRequest);
        }

        /// <summary>
        /// Cancelles the downtime attachability check.
        /// </summary>
        public void CancelAttachabilityCheck()
        {
            _generatedAgentClient.SqlManagement.CancelAttachabilityCheck();
        }

        /// <summary>
        /// Starts the attachability check on all mounted databases, except skipped ones.
        /// </summary>
        public void StartAttachabilityCheck()
        {
            _generatedAgentClient.SqlManagement.StartAttachabilityCheck(null);
        }

        /// <summary>
        /// Gets the attachability check information.
        /// </summary>
        /// <returns>Attachability check status.</returns>
        public AttachabilityCheckStatus GetAttachabilityCheckStatus()
        {
            return _generatedAgentClient.SqlManagement.GetAttachabilityCheckStatus();
        }

        /// <summary>
        /// Gets win32 disk partitions.
        /// </summary>
        /// <returns>Win32 disk partitions.</returns>
        public Win32DiskPartitionCollection GetWin32DiskPartitions(CancellationToken cancellationToken)
        {
            return CallWithCancellation(
                () => _generatedAgentClient.AgentMetadataManagement.StartGetWin32DiskPartitions(),
                cancellationToken);
        }
        /// <summary>
        /// Gets the oracle TNS names.
        /// </summary>
        /// <param name="oracleHomeName">The oracle home name.</param>
        /// <returns>The TNS names.</returns>
        public StringCollection GetOracleTnsNames(string oracleHomeName)
        {
            return _generatedAgentClient.AgentMetadataManagement.GetOracleTnsNames(oracleHomeName);
        }

        /// <summary>
        /// Verifies oracle instance credentials (SYSDBA role).
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns>True if they are valid.</returns>
        public bool VerifyOracleInstanceCredentials(Common.Contracts.Metadata.Oracle.InstanceCredentials credentials)
        {
            return _generatedAgentClient.AgentMetadataManagement.VerifyOracleInstanceCredentials(credentials);
        }

        /// <summary>
        /// Switches oracle database to archive log mode.
        /// </summary>
        /// <param name="instanceCredentials">The instance credentials.</param>
        /// <returns>Whether log mode was changed or not.</returns>
        public EnableArchiveLogModeOnDatabaseResult SwitchOracleDatabaseToArchiveLogMode(OracleInstanceMetadataCredentials instanceCredentials)
        {
            return _generatedAgentClient.OracleManagement.SwitchOracleDatabaseToArchiveLogMode(instanceCredentials);
        }

        /// <summary>
        /// Disables the backup mode for an Oracle database.
        /// </summary>
        /// <param name="instanceCredentials">The instance credentials.</param>
        public void DisableBackupModeForOracleDatabase(OracleInstanceMetadataCredentials instanceCredentials)
        {
            _generatedAgentClient.OracleManagement.DisableBackupModeForOracleDatabase(instanceCredentials);
        }

        /// <summary>
        /// Starts an Oracle instance service.
        /// </summary>
        /// <param name="instanceCredentials">The instance credentials.</param>
        public void StartOracleInstanceService(OracleInstanceMetadataCredentials instanceCredentials)
        {
            _generatedAgentClient.OracleManagement.StartOracleInstanceService(instanceCredentials);
        }

        /// <summary>
        /// Opens an Oracle database.
        /// </summary>
        /// <param name="instanceMetadataCredentials">The instance metadata credentials.</param>
        public void OpenOracleDatabase(OracleInstanceMetadataCredentials instanceMetadataCredentials)
        {
            _generatedAgentClient.OracleManagement.OpenOracleDatabase(instanceMetadataCredentials);
        }

        /// <summary>
        /// Gets oracle metadata.
        /// </summary>
        /// <param name="metadataCredentials">The instance metadata credentials.</param>
        /// <returns>Oracle metadata.</returns>
        public OracleMetadata GetOracleMetadata(MetadataCredentials metadataCredentials)
        {
            return _generatedAgentClient.AgentMetadataManagement.GetOracleMetadata(metadataCredentials);
        }

        /// <summary>
        /// Truncates oracle logs.
        /// </summary>
        /// <param name="parameters">Truncation parameters.</param>
        public void TruncateOracleLogs(AgentOracleLogsTruncationParameters parameters)
        {
            _generatedAgentClient.OracleManagement.TruncateLogs(parameters);
        }

        /// <summary>
        /// Truncates oracle logs for specified instance.
        /// </summary>
        /// <param name="instanceName">The instance name.</param>
        /// <param name="parameters">Truncation parameters.</param>
        public void TruncateOracleLogsForInstance(string instanceName, AgentOracleLogsTruncationParameters parameters)
        {
            _generatedAgentClient.OracleManagement.TruncateLogsForInstance(instanceName, parameters);
        }

        /// <summary>
        /// Shutdown oracle instances.
        /// </summary>
        /// <param name="instances">The instances.</param>
        public void ShutdownOracleInstances(OracleInstanceMetadataCredentialsCollection instances)
        {
            _generatedAgentClient.OracleManagement.ShutdownOracleInstances(instances);
        }

        /// <summary>
        /// Opens the databases after restore.
        /// </summary>
        /// <param name="instances">The instances.</param>
        public void OpenDatabasesAfterRestore(OracleInstanceMetadataCredentialsCollection instances)
        {
            _generatedAgentClient.OracleManagement.OpenDatabasesAfterRestore(instances);
        }

        /// <summary>
        /// Tests the connection with the agent client to the source machine.
        /// </summary>
        /// <param name="instanceName">Full name of instance. Can be null or empty if it is default.</param>
        /// <param name="connectionParameters">The connection parameters.</param>
        /// <exception cref="AccessDeniedException">Failed to connect to the agent with the specified credentials.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="instanceName"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="connectionParameters"/> is <see langword="null"/>.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="instanceName"/> is an empty string.</exception>
        /// <exception cref="System.ArgumentException"><see cref="ConnectionParameters.InitialDatabase"/> is not valid.</exception>
        /// <exception cref="TimeoutException">
        /// The server did not respond in time, or it did not respond to the ICMP request.
        /// </exception>
        public virtual void TestSqlConnection(string instanceName, ConnectionParameters connectionParameters)
        {
            _generatedAgentClient.SqlManagement.TestSqlConnection(instanceName, connectionParameters);
        }

        /// <summary>
        /// Protects the file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>File info.</returns>
        public FileIdInfo ProtectFile(string path)
        {
            return _generatedAgentClient.HyperVProtectionManagement.ProtectFile(path);
        }

        /// <summary>
        /// Unprotects the volumes.
        /// </summary>
        /// <param name="request">The request.</param>
        public void UnprotectVirtualMachineVolumes(VolumesUnprotectRequest request)
        {
            _generatedAgentClient.HyperVProtectionManagement.UnprotectVirtualMachineVolumes(request);
        }

        /// <summary>
        /// Updates the protected file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>File info.</returns>
        public FileIdInfo UpdateProtectedFile(string path)
        {
            // GeneratedAgentClient returns the same instance as _generatedAgentClient.
            return GeneratedAgentClient.HyperVProtectionManagement.UpdateProtectedFile(path);
        }

        /// <summary>
        /// Pauses the protection.
        /// </summary>
        /// <param name="volumeFiles">Pauses the protection for specified volumes and files.</param>
        public void PauseProtection(VolumeFilesCollection volumeFiles)
        {
            _generatedAgentClient.HyperVProtectionManagement.PauseVolumesFilesProtection(volumeFiles);
        }

        /// <summary>
        /// Resume prtoection for specified volumes and files.
        /// </summary>
        /// <param name="volumeFiles">Resumes the protection for specified volumes and files.</param>
        public void ResumeProtection(VolumeFilesCollection volumeFiles)
        {
            _generatedAgentClient.HyperVProtectionManagement.ResumeVolumesFilesProtection(volumeFiles);
        }

        /// <summary>
        /// The call with cancellation.
        /// </summary>
        /// <param name="agentClientAsyncCall">The agent client async call.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <typeparam name="T">The object type.</typeparam>
        /// <returns>The result.</returns>
        protected static T CallWithCancellation<T>(
            Func<Task<T>> agentClientAsyncCall,
            CancellationToken cancellationToken)
        {
            // The delegate is invoked outside the try, so an exception thrown while starting the
            // call propagates without the unwrapping below.
            Task<T> operation = agentClientAsyncCall();

            try
            {
                // Cancelling the token only stops this wait, with an OperationCanceledException
                // that bypasses the catch below. The agent call keeps running, and its result or
                // fault is dropped.
                operation.Wait(cancellationToken);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null && ex.InnerException.InnerException != null)
                {
                    // The agent call's fault sits two levels deep: Wait wraps it in an
                    // AggregateException, whose inner exception is itself a wrapper. Only that
                    // innermost exception is thrown, so callers can catch the agent's own
                    // exception types. When the fault is nested only one level, the
                    // AggregateException itself propagates.
                    throw ex.InnerException.InnerException;
                }

                throw;
            }

            // Wait has already finished successfully, so Result returns right away and does not
            // block.
            return operation.Result;
        }

        /// <summary>
        /// Calls the with timeout.
        /// </summary>
        /// <typeparam name="T">Response type</typeparam>
        /// <param name="agentClientAsyncCall">The agent client async call.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The Request call</returns>
        protected T CallWithTimeout<T>(
            Func<Task<T>> agentClientAsyncCall,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // The timeouts live on the shared generated client, so they are saved here and put
            // back in the finally block. Any other call on this instance while the override is in
            // place sees the overridden values, including the plain synchronous calls in this
            // class.
            TimeSpan currentConnectionTimeout = _generatedAgentClient.TimeoutSettings.ConnectionTimeout;
            TimeSpan currentReadWriteTimeout = _generatedAgentClient.TimeoutSettings.ReadWriteTimeout;

            try
            {
                // The timeouts have to be set before the delegate runs, because invoking the
                // delegate is what starts the request. Both the connection and the read/write
                // timeout get the same value, so a 5-minute snapshot timeout allows up to 5
                // minutes to connect and up to 5 minutes per read or write.
                this._generatedAgentClient.TimeoutSettings.ConnectionTimeout = timeout;
                this._generatedAgentClient.TimeoutSettings.ReadWriteTimeout = timeout;
                return CallWithCancellation(agentClientAsyncCall, cancellationToken);
            }
            finally
            {
                // The old values are restored even on failure or cancellation. After a
                // cancellation the agent call may still be running, so from that point on it runs
                // under the restored timeouts.
                this._generatedAgentClient.TimeoutSettings.ConnectionTimeout = currentConnectionTimeout;
                this._generatedAgentClient.TimeoutSettings.ReadWriteTimeout = currentReadWriteTimeout;
            }
        }

        /// <summary>
        /// Executes the agent client call with cancellation.
        /// </summary>
        /// <param name="agentClientAsyncCall">The call to execute.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected static void ExecuteWithCancellation(
            Func<Task> agentClientAsyncCall,
            CancellationToken cancellationToken)
        {
            // Exceptions thrown while starting the call, before any task exists, propagate as they
            // are.
            Task operation = agentClientAsyncCall();

            try
            {
                // Cancellation ends only the wait, never the agent call. The
                // OperationCanceledException is not an AggregateException and passes through the
                // catch untouched.
                operation.Wait(cancellationToken);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null && ex.InnerException.InnerException != null)
                {
                    // Same unwrapping as in CallWithCancellation: the exception two levels below
                    // the AggregateException is thrown, and shallower faults propagate as the
                    // AggregateException itself.
                    throw ex.InnerException.InnerException;
                }

                throw;
            }
        }

        /// <summary>
        /// Executes the agent call with the specified timeout.
        /// </summary>
        /// <param name="agentClientAsyncCall">The call to execute.</param>
        /// <param name="timeout">The timeout for the call.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected void ExecuteWithTimeout(
            Func<Task> agentClientAsyncCall,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // Same save, override and restore pattern as in CallWithTimeout. The override is
            // visible to other calls on this instance until the finally block runs.
            TimeSpan currentConnectionTimeout = _generatedAgentClient.TimeoutSettings.ConnectionTimeout;
            TimeSpan currentReadWriteTimeout = _generatedAgentClient.TimeoutSettings.ReadWriteTimeout;

            try
            {
                this._generatedAgentClient.TimeoutSettings.ConnectionTimeout = timeout;
                this._generatedAgentClient.TimeoutSettings.ReadWriteTimeout = timeout;

                ExecuteWithCancellation(agentClientAsyncCall, cancellationToken);
            }
            finally
            {
                this._generatedAgentClient.TimeoutSettings.ConnectionTimeout = currentConnectionTimeout;
                this._generatedAgentClient.TimeoutSettings.ReadWriteTimeout = currentReadWriteTimeout;
            }
        }

        /// <summary>
        /// Sets up streaming request.
        /// </summary>
        /// <param name="timeout">Timeout to use for the request.</param>
        /// <param name="sendContent">If set, sets <c>SendChunked</c> flag.</param>
        /// <returns>Request instance.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed by client code")]
        private HttpClient SetupStreamingRequest(TimeSpan timeout, bool sendContent = true)
        {
            // The caller disposes the returned client: GetRecordsHash does so through its using
            // block, and GetResponseWithRetry does so for each client that fails.
            HttpClient client = new HttpClient();
            // Credentials are sent with the first request rather than after a challenge. An
            // unbuffered streamed body could not be replayed for an authentication round trip.
            client.TransportSettings.PreAuthenticate = true;
            // With write buffering off, the body is streamed straight to the socket and is not
            // kept in memory for a resend. Rewinding the source stream is the only way a retry
            // gets the body again.
            client.TransportSettings.AllowWriteStreamBuffering = false;

            // The streaming client does not go through the generated client, so it copies that
            // client's certificates. That way it presents the same client certificates to the
            // agent.
            foreach (X509Certificate2 certificate in _generatedAgentClient.ClientCertificates)
            {
                client.TransportSettings.ClientCertificates.Add(certificate);
            }

            if (sendContent)
            {
                // Chunked transfer lets the body be sent without a Content-Length, so the length
                // of the offsets stream does not have to be known up front.
                client.TransportSettings.SendChunked = true;
            }

            // Only the connection timeout is set here. Replacement clients created during retries
            // use 10 minutes.
            client.TransportSettings.ConnectionTimeout = timeout;

            return client;
        }

        /// <summary>
        /// Gets the response and retries the request to get the response if a web exception occurs and if retries are available.
        /// </summary>
        /// <param name="client">Http client.</param>
        /// <param name="uri">Request URI.</param>
        /// <param name="data">The stream to store response into; pass non-empty (not null) data to send it to the agent with the request first.</param>
        /// <param name="method">The HTTP method to use.</param>
        /// <returns>HTTP web response instance.</returns>
        private HttpResponseMessage GetResponseWithRetry(HttpClient client, Uri uri, Stream data, HttpMethod method)
        {
            int currentRetry = 0;
            // Seven attempts in all, including the first.
            int maxRetries = 7;
            HttpResponseMessage response = null;

            HttpClient currentRequest = client;

            // maxRetries counts total attempts, not extra retries. With 7, the request is sent at
            // most 7 times, and the 7th failure is rethrown.
            while (response == null && currentRetry < maxRetries)
            {
                try
                {
                    // The counter is incremented before the attempt, so the log reports 1-based
                    // attempts, from "1 of 7" to "7 of 7".
                    currentRetry++;
                    response = this.ExecuteStreamingRequest(currentRequest, uri, data, method);
                }
                catch (Exception ex)
                {
                    // For a protocol error this only logs the HTTP status. The attempt still
                    // counts as failed and is retried like any other exception.
                    WebException connectionException = GuessWebExceptionFromGeneralException(ex);
                    if (connectionException != null)
                    {
                        if (connectionException.Status == WebExceptionStatus.ProtocolError)
                        {
                            // The using block disposes the error response taken from the exception
                            // once its status has been logged.
                            using (HttpWebResponse protocolErrorResponse = connectionException.Response as HttpWebResponse)
                            {
                                if (protocolErrorResponse != null)
                                {
                                    _logger.Debug("Got a web exception with a Status of Protocol Error.  The protocol error had an http response of {0} with {1}.", protocolErrorResponse.StatusCode, protocolErrorResponse.StatusDescription);
                                }
                            }
                        }
                    }

                    // Every failed attempt is logged at Error level, including the final one that
                    // is then rethrown.
                    _logger.LogException(LogLevel.Error, ex, "Failed to get response. Current try is {0} of {1}", currentRetry, maxRetries);
                    // A client that has failed is disposed, and a new one replaces it for the next
                    // attempt.
                    if (currentRequest != null)
                    {
                        currentRequest.Dispose();
                    }

                    if (response != null)
                    {
                        response.Dispose();
                        response = null;
                    }

                    // rethrow error if already spent max amount of time to retry
                    if (currentRetry >= maxRetries)
                    {
                        // A bare throw rethrows the last attempt's exception with its stack trace
                        // intact. Earlier failures are only logged.
                        throw;
                    }

                    // Replacement clients always get a 10-minute connection timeout, whatever
                    // timeout the first client had. Chunked sending is enabled for every method
                    // except GET, so a GET retry goes out without a chunked body.
                    currentRequest = SetupStreamingRequest(TimeSpan.FromMinutes(10), method != HttpMethod.GET);
                }
            }

            return response;
        }

        private HttpResponseMessage ExecuteStreamingRequest(HttpClient client, Uri uri, Stream data, HttpMethod method)
        {
            HttpResponseMessage response = null;

            try
            {
                response = SendWithClient(client, uri, data, method);
                // Check validates the response before it is returned. If it throws, the catch
                // below disposes the response.
                HttpResponseMessageExtensions.Check(response, uri, method.ToString(), _logger);
                return response;
            }
            catch (Exception ex)
            {
                WebException connectionException = GuessWebExceptionFromGeneralException(ex);

                // For an HTTP error status, the agent's error body is read as a ServerError and
                // thrown as ClientServerErrorException, and the original exception is not
                // rethrown. Any other failure falls through to the disposal and rethrow below.
                if (connectionException != null && connectionException.Status == WebExceptionStatus.ProtocolError)
                {
                    using (HttpWebResponse protocolErrorResponse = connectionException.Response as HttpWebResponse)
                    {
                        if (protocolErrorResponse != null)
                        {
                            _logger.Debug("Preparing slave exception for throw on master, based on a Protocol Error.  The protocol error had an http response of {0} with {1}.", protocolErrorResponse.StatusCode, protocolErrorResponse.StatusDescription);
                        }
                        // Always assigned before the throw below, because a failed read leaves
                        // through the inner catch.
                        ServerError serverError;

                        try
                        {
                            // The response stream belongs to the HttpWebResponse taken from the
                            // exception. Both are disposed when these using blocks end.
                            using (Stream stream = connectionException.Response.GetResponseStream())
                            {
                                serverError = DeserializeServerError(stream);
                            }
                        }
                        catch (Exception e)
                        {
                            // If the error body cannot be read or is not a ServerError, the read
                            // failure is reported as the cause instead.
                            throw new ServiceMethodCallFailedException(this.Uri, "POST", e);
                        }

                        throw new ClientServerErrorException(this.Uri, "POST", serverError);
                    }
                }

                // response is set only when SendWithClient returned and Check then threw, so this
                // disposes a response that was received but rejected.
                if (response != null)
                {
                    response.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Attempts to find nested WebException that seems to be a workaround for some malicious issues with client and server
        /// dropping connection (resetting socket) rendering response unresolvable. Yes, this is quite crapy but this really doesn't
        /// seem to have a better fix i.e. the root cause is in <c>Microsoft.Http</c> library that creates a kind of exceptions
        /// nested in a strange was due to several nested task implementations that obscure exceptions, so it's so complicated
        /// to understand what exactly has gone wrong. Therefore we just rely on actual failure cause and try to extract it out of
        /// general exception. Also note if we will not find the web exception we will do nothing. Also note it is not guaranteed
        /// that we will find the function - in general scenario exceptions are supposed to be nested in each other and browsing
        /// to the inner exception should get us a web exception. Even more, in general functioning scenario catching generic
        /// exception and throwing connection/retry exceptions should not be done - but here we need to cover cases when HTTP stack
        /// doesn't work well. Hopefully this will help to keep .Net Socket exceptions out of log, when the call is eventually retried
        /// and succeeds.
        /// </summary>
        /// <param name="generalException">General exception returned by the network operation.</param>
        /// <returns>Web exception if found or <see langword="null"/> otherwise.</returns>
        private static WebException GuessWebExceptionFromGeneralException(Exception generalException)
        {
            // We increase nest-search level as at the higher levels there is better chance to find the issue
            for (int currentLevel = 0; currentLevel < 50; currentLevel++)
            {
                WebException webException = generalException as WebException;
                if (webException != null)
                {
                    // An exception that is itself a WebException is returned as it is.
                    return webException;
                }

                HttpStageProcessingException httpException = generalException as HttpStageProcessingException;

                if (httpException == null)
                {
                    AggregateException aggregateException = generalException as AggregateException;

                    // Microsoft.Http library has a lot of nested tasks, so exceptions can cut off some of
                    // async calls - there is no way to unite that in single object, so they become an aggregate
                    // exception that actually wraps narrow exceptions only.
                    if (aggregateException != null)
                    {
                        // For an AggregateException, the first direct WebException among its inner
                        // exceptions wins. If there is none, the inner WebException of its first
                        // HttpStageProcessingException is used. The search never goes below an
                        // AggregateException, so it returns at this level even if the result is
                        // null.
                        webException = aggregateException.InnerExceptions.OfType<WebException>().FirstOrDefault();

                        if (webException == null)
                        {
                            httpException = aggregateException.InnerExceptions.OfType<HttpStageProcessingException>().FirstOrDefault();
                        }
                    }
                    else
                    {
                        // For any other wrapper, a WebException directly inside it ends the
                        // search. Otherwise the walk steps one level down and repeats. When there
                        // is no inner exception left, the method returns null.
                        webException = generalException.InnerException as WebException;
                        if (webException == null && generalException.InnerException != null)
                        {
                            generalException = generalException.InnerException;
                            continue;
                        }
                    }
                }

                if (httpException != null)
                {
                    // An HttpStageProcessingException yields its inner exception only if that is a
                    // WebException. Otherwise the result is null.
                    webException = httpException.InnerException as WebException;
                }

                return webException;
            }

            return null;
        }

        /// <summary>
        /// Sends the request with the specified client.
        /// </summary>
        /// <param name="client">The client to be used to send it.</param>
        /// <param name="uri">The URI of the request.</param>
        /// <param name="data">The data to be sent as a content of the request.</param>
        /// <param name="method">The HTTP method to be used.</param>
        /// <returns>The response from the service.</returns>
        private static HttpResponseMessage SendWithClient(HttpClient client, Uri uri, Stream data, HttpMethod method)
        {
            HttpResponseMessage response;

            if (data != null)
            {
                // Rewinding means every retry sends the whole body again from byte 0. This
                // requires a seekable stream: a non-seekable one throws here, and that exception
                // is retried like a network failure.
                data.Position = 0;
                // The content writes the source stream into the request body when Send runs, using
                // data.CopyTo. The content is disposed once Send returns, and the source stream
                // stays open for the caller and for retries.
                using (HttpContent content = HttpContent.Create(data.CopyTo, "application/x-octet-stream"))
                {
                    response = client.Send(method, uri, content);
                }
            }
            else
            {
                // A null stream sends the request with no body at all.
                response = client.Send(method, uri);
            }
            return response;
        }

        /// <summary>
        /// Deserializes server error actual for unknown errors
        /// </summary>
        /// <param name="stream">Server error as stream.</param>
        /// <returns>Deserialized ServerError</returns>
        private static ServerError DeserializeServerError(Stream stream)
        {
            // Quotas.Max lifts the reader's size and depth limits, so a large error document from
            // the agent can still be read.
            XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, Encoding.UTF8, XmlDictionaryReaderQuotas.Max, null);
            DataContractSerializer serializer = new DataContractSerializer(typeof(ServerError));
            ServerError deserialized = (ServerError)serializer.ReadObject(reader);

            return deserialized;
        }
    }
}
