/*
 * Presents a Hyper-V cluster as one agent client by passing nearly every call to the client of
 * whichever node HyperVClusterAgent reports as first reachable. That node is looked up again on
 * every call, so consecutive calls can reach different nodes. GetCurrentMetadata and
 * GetCurrentSummaryMetadata go to the cluster agent itself instead of to a node. The rollback
 * calls share one HyperVClusterRollbackExecutor held in a field, so InitRollback must run before
 * StartRollback, GetRollbackMountDismountStatus, CancelRollback or FinalizeRollback. A few Oracle
 * and SQL operations throw NotSupportedException instead of being passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.DriverChangeLogs;
using Replay.Agent.Contracts.Exchange;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Agent.Contracts.HyperV.RegistryCleaner;
using Replay.Agent.Contracts.Oracle;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Agent.Contracts.Sql;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.CommonOS;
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
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.HyperV.Rollback;

namespace Replay.Core.Implementation.HyperV.Agents
{
	/// <summary>
	/// Meets four client interfaces at once, so callers can treat the cluster like a single server
	/// agent. The interface methods come in three groups: per-node forwarding through
	/// GetFirstReachableNodeAgentClient, cluster-level metadata read from _agent, and rollback
	/// handled by the cluster executor.
	/// </summary>
	public class HyperVClusterAgentClient:
		IAgentClient,
		IHyperVServerAgentClient,
		IFileProtectionClient,
		IHyperVRollbackAgentClient
	{
		/// <summary>
		/// Cluster agent supplied by the constructor. It is the source of the reachable-node lookup
		/// and of the current metadata. It is not checked for null here, so a null agent only fails
		/// on the first call that uses it.
		/// </summary>
		private HyperVClusterAgent _agent;
		/// <summary>
		/// Stays null until InitRollback creates it. The other rollback methods call through it
		/// directly, so calling any of them first on a fresh instance dereferences null.
		/// </summary>
		private HyperVClusterRollbackExecutor _rollbackExecutor;

		/// <summary>
		/// Only stores the agent and contacts no node. Reachability is decided later, per call,
		/// which lets a client built while nodes are down work once one comes back.
		/// </summary>
		public HyperVClusterAgentClient( HyperVClusterAgent agent )
		{
			_agent = agent;
		}

		/// <summary>
		/// Reports the address of the node chosen for this read, not a fixed cluster address. If
		/// the first reachable node changes between two reads, the two values can differ.
		/// </summary>
		public Uri Uri
		{
			get
			{
				return GetFirstReachableNodeAgentClient().Uri;
			}
		}

		/// <summary>
		/// Cancellation goes to the node that is reachable now, which need not be the node where
		/// StartAttachabilityCheck ran if reachability changed in between.
		/// </summary>
		public void CancelAttachabilityCheck()
		{
			GetFirstReachableNodeAgentClient().CancelAttachabilityCheck();
		}

		public void CancelExchangeServerCommand()
		{
			GetFirstReachableNodeAgentClient().CancelExchangeServerCommand();
		}

		/// <summary>
		/// Builds a new executor over the whole cluster agent on every call. It replaces any
		/// earlier executor, so a second InitRollback drops the reference to a rollback still in
		/// progress, and later Start, Cancel or Finalize calls act on the new one.
		/// </summary>
		public void InitRollback( Replay.Core.Contracts.Rollback.RollbackJobRequest rollbackRequest, CancellationToken cancellationToken )
		{
			_rollbackExecutor = new HyperVClusterRollbackExecutor( _agent );
			_rollbackExecutor.InitRollback(rollbackRequest,cancellationToken);
		}

		/// <summary>
		/// Must follow InitRollback on this instance. The request goes to the stored executor, not
		/// to a node client.
		/// </summary>
		public void StartRollback(Replay.Agent.Contracts.Rollback.StartRollbackRequest startRollbackRequest)
		{
			_rollbackExecutor.StartRollback(startRollbackRequest);			
		}

		/// <summary>
		/// Reads status from the same executor that StartRollback used, so progress refers to the
		/// rollback set up by the most recent InitRollback.
		/// </summary>
		public Replay.Agent.Contracts.Rollback.RollbackMountDismountStatus GetRollbackMountDismountStatus()
		{
			return _rollbackExecutor.GetRollbackMountDismountStatus();			
		}

		/// <summary>
		/// Sent to the stored executor. Because InitRollback replaces that executor, this cancels
		/// only the most recently initialised rollback.
		/// </summary>
		public void CancelRollback()
		{
			_rollbackExecutor.CancelRollback();
			
		}

		/// <summary>
		/// Last step in the order InitRollback, StartRollback, any status polls, then
		/// FinalizeRollback, all running through the one executor.
		/// </summary>
		public void FinalizeRollback()
		{
			_rollbackExecutor.FinalizeRollback();
			
		}

		public void ChangePort( AgentPortChangeRequest portChangeRequest )
		{
			GetFirstReachableNodeAgentClient().ChangePort(portChangeRequest);
		}

		public void CleanOrphanedRegistryKeys()
		{
			GetFirstReachableNodeAgentClient().CleanOrphanedRegistryKeys();
		}

		/// <summary>
		/// Change-log and volume-logging calls take their volume name from the caller. The target
		/// is simply the first reachable node, so the caller must pass names that node understands.
		/// </summary>
		public void DeleteDriverChangeLogFile( string volumeName, string changeLogFile, CancellationToken cancellationToken )
		{
			GetFirstReachableNodeAgentClient().DeleteDriverChangeLogFile(volumeName,changeLogFile,cancellationToken);
		}

		public void DeterminateAutomaticallyAcquiringReplayEngineAddress()
		{
			GetFirstReachableNodeAgentClient().DeterminateAutomaticallyAcquiringReplayEngineAddress();
		}

		public void DisableVolumeLogging( string volumeName, CancellationToken cancellationToken )
		{
			GetFirstReachableNodeAgentClient().DisableVolumeLogging(volumeName,cancellationToken);
		}

		public ChangeLogsCollection EnumerateDriverChangeLogs( string volumeName, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().EnumerateDriverChangeLogs(volumeName,cancellationToken);
		}

		public void ExecuteExchangeServerRequest( ExchangeServerCommandRequest request )
		{
			GetFirstReachableNodeAgentClient().ExecuteExchangeServerRequest(request);
		}

		public void FixBootable( FixBootRequest fixBootRequest )
		{
			GetFirstReachableNodeAgentClient().FixBootable(fixBootRequest);
		}

		public AgentFeatures GetAgentFeatures()
		{
			return GetFirstReachableNodeAgentClient().GetAgentFeatures();
		}

		public AttachabilityCheckStatus GetAttachabilityCheckStatus()
		{
			return GetFirstReachableNodeAgentClient().GetAttachabilityCheckStatus();
		}

		public ICloudTransferAgentClient GetCloudTransferAgentClient()
		{
			return GetFirstReachableNodeAgentClient().GetCloudTransferAgentClient();
		}

		/// <summary>
		/// The cluster-wide metadata query is still answered by a single node's client, with the
		/// caller's credentials passed through unchanged.
		/// </summary>
		public AgentMetadata GetClusterMetadata( MetadataCredentials metadataCredentials, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetClusterMetadata(metadataCredentials,cancellationToken);
		}

		public AgentSummaryMetadata GetClusterSummaryMetadata( MetadataCredentials metadataCredentials, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetClusterSummaryMetadata(metadataCredentials,cancellationToken);
		}

		public DeduplicationJobInfoCollection GetCurrentDeduplicationJobs( CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetCurrentDeduplicationJobs(cancellationToken);
		}

		/// <summary>
		/// Unlike GetClusterMetadata, this is answered by the cluster agent itself. The
		/// metadataCredentials argument is accepted but not used.
		/// </summary>
		public AgentMetadata GetCurrentMetadata( MetadataCredentials metadataCredentials, CancellationToken cancellationToken )
		{
			return _agent.GetMetadata( cancellationToken );
		}

		/// <summary>
		/// Same split as GetCurrentMetadata: the summary comes from _agent.GetSummaryMetadata, and
		/// the credentials argument is ignored.
		/// </summary>
		public AgentSummaryMetadata GetCurrentSummaryMetadata( MetadataCredentials metadataCredentials, CancellationToken cancellationToken )
		{
			return _agent.GetSummaryMetadata( cancellationToken );
		}

		public IDirectToTargetTransferAgentClient GetDirectToTargetTransferAgentClient()
		{
			return GetFirstReachableNodeAgentClient().GetDirectToTargetTransferAgentClient();
		}

		public FileInformation GetExchangeDllInfo( string fileName, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetExchangeDllInfo(fileName,cancellationToken);
		}

		public ExchangeServerCommandStatus GetExchangeServerCommandStatus()
		{
			return GetFirstReachableNodeAgentClient().GetExchangeServerCommandStatus();
		}

		/// <summary>
		/// Returns the log stream of one node, the one reachable at the moment of the call, not a
		/// combined cluster log.
		/// </summary>
		public Stream GetLog()
		{
			return GetFirstReachableNodeAgentClient().GetLog();
		}

		/// <summary>
		/// Never forwarded to a node. Any caller reaching this through the cluster client gets
		/// NotSupportedException.
		/// </summary>
		public void DisableBackupModeForOracleDatabase( OracleInstanceMetadataCredentials instanceCredentials )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Also throws NotSupportedException, even though other Oracle operations such as
		/// ShutdownOracleInstances and OpenDatabasesAfterRestore are forwarded to a node.
		/// </summary>
		public void StartOracleInstanceService( OracleInstanceMetadataCredentials instanceCredentials )
		{
			throw new NotSupportedException();
		}

		public OracleMetadata GetOracleMetadata( MetadataCredentials metadataCredentials )
		{
			return GetFirstReachableNodeAgentClient().GetOracleMetadata(metadataCredentials);
		}

		public StringCollection GetOracleTnsNames( string oracleHomeName )
		{
			return GetFirstReachableNodeAgentClient().GetOracleTnsNames(oracleHomeName);
		}

		public IEnumerable<Guid> GetPairedAgentIds()
		{
			return GetFirstReachableNodeAgentClient().GetPairedAgentIds();
		}

		public AgentPairingSettings GetPairingSettings()
		{
			return GetFirstReachableNodeAgentClient().GetPairingSettings();
		}

		public HyperVOrphanedRegistryKeysCleanStatus GetRegistryCleanStatus()
		{
			return GetFirstReachableNodeAgentClient().GetRegistryCleanStatus();
		}

		public HyperVSharedVhdxCollection GetSharedVirtualDisks( CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetSharedVirtualDisks(cancellationToken);
		}

		public ITransferAgentClient GetTransferAgentClient()
		{
			return GetFirstReachableNodeAgentClient().GetTransferAgentClient();
		}

		public IEnumerable<string> GetVirtualDiskPaths( Guid snapshotSetId, string volumeGuidName )
		{
			return GetFirstReachableNodeAgentClient().GetVirtualDiskPaths(snapshotSetId,volumeGuidName);
		}

		public Win32DiskPartitionCollection GetWin32DiskPartitions( CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetWin32DiskPartitions(cancellationToken);
		}

		public Replay.Common.Contracts.Transfer.GetVssWritersResponse GetWriters( TimeSpan snapshotTimeout, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().GetWriters(snapshotTimeout,cancellationToken);
		}

		public void OpenDatabasesAfterRestore( OracleInstanceMetadataCredentialsCollection instances )
		{
			GetFirstReachableNodeAgentClient().OpenDatabasesAfterRestore(instances);
		}

		/// <summary>
		/// Not supported at cluster level. OpenDatabasesAfterRestore, which takes a collection of
		/// instances, is forwarded instead.
		/// </summary>
		public void OpenOracleDatabase( OracleInstanceMetadataCredentials instanceMetadataCredentials )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// SQL connection testing is not available through this client and always throws
		/// NotSupportedException.
		/// </summary>
		public void TestSqlConnection( string instanceName, ConnectionParameters connectionParameters )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Pairing is done through one node's client. Later pairing queries such as
		/// GetPairedAgentIds may reach a different node if reachability changes.
		/// </summary>
		public AgentPairingResult Pair( AgentPairingSettings agentPairingSettings, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().Pair(agentPairingSettings,cancellationToken);
		}

		public PartitionResponse PartitionDisks( PartitionRequest request )
		{
			return GetFirstReachableNodeAgentClient().PartitionDisks(request);
		}

		/// <summary>
		/// Pause and resume of protection are sent separately, each to the node reachable at that
		/// moment, so one pair of calls can land on two nodes.
		/// </summary>
		public void PauseProtection( VolumeFilesCollection volumeFiles )
		{
			GetFirstReachableNodeAgentClient().PauseProtection(volumeFiles);
		}

		public FileIdInfo ProtectFile( string path )
		{
			return GetFirstReachableNodeAgentClient().ProtectFile(path);
		}

		/// <summary>
		/// Volume protection requests pass through unchanged. Any mapping of virtual machines to
		/// owner nodes is left to the receiving node client.
		/// </summary>
		public ProtectedVolumesCollection ProtectVirtualMachineVolumes( VolumesProtectionRequest request )
		{
			return GetFirstReachableNodeAgentClient().ProtectVirtualMachineVolumes(request);
		}

		public void RemovePairedAgentsSettings( IEnumerable<Guid> agentIds )
		{
			GetFirstReachableNodeAgentClient().RemovePairedAgentsSettings(agentIds);
		}

		public void RemovePairing()
		{
			GetFirstReachableNodeAgentClient().RemovePairing();
		}

		public void RestartService()
		{
			GetFirstReachableNodeAgentClient().RestartService();
		}

		public void RestartServiceHost()
		{
			GetFirstReachableNodeAgentClient().RestartServiceHost();
		}

		public void ResumeProtection( VolumeFilesCollection volumeFiles )
		{
			GetFirstReachableNodeAgentClient().ResumeProtection(volumeFiles);
		}

		public void RunPowerShellScriptFromFile( RunPowerShellScriptRequest request, CancellationToken cancellationToken )
		{
			GetFirstReachableNodeAgentClient().RunPowerShellScriptFromFile(request,cancellationToken);
		}

		public void SetVolumeEnablement( VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken )
		{
			GetFirstReachableNodeAgentClient().SetVolumeEnablement(volumeName,enablement,cancellationToken);
		}

		public void ShutdownOracleInstances( OracleInstanceMetadataCredentialsCollection instances )
		{
			GetFirstReachableNodeAgentClient().ShutdownOracleInstances(instances);
		}

		public void StartAttachabilityCheck( AttachabilityCheckRequest attachabilityCheckRequest )
		{
			GetFirstReachableNodeAgentClient().StartAttachabilityCheck(attachabilityCheckRequest);
		}

		public void StartDismountDatabases( RemountDatabases remountDatabases )
		{
			GetFirstReachableNodeAgentClient().StartDismountDatabases(remountDatabases);
		}

		public void StartMountDatabases( RemountDatabases remountDatabases )
		{
			GetFirstReachableNodeAgentClient().StartMountDatabases(remountDatabases);
		}

		public EnableArchiveLogModeOnDatabaseResult SwitchOracleDatabaseToArchiveLogMode( OracleInstanceMetadataCredentials instanceCredentials )
		{
			return GetFirstReachableNodeAgentClient().SwitchOracleDatabaseToArchiveLogMode(instanceCredentials);
		}

		public void TruncateOracleLogs( AgentOracleLogsTruncationParameters parameters )
		{
			GetFirstReachableNodeAgentClient().TruncateOracleLogs(parameters);
		}

		public void TruncateOracleLogsForInstance( string instanceName, AgentOracleLogsTruncationParameters parameters )
		{
			GetFirstReachableNodeAgentClient().TruncateOracleLogsForInstance(instanceName,parameters);
		}

		public void UnprotectVirtualMachineVolumes( VolumesUnprotectRequest request )
		{
			GetFirstReachableNodeAgentClient().UnprotectVirtualMachineVolumes(request);
		}

		public FileIdInfo UpdateProtectedFile( string path )
		{
			return GetFirstReachableNodeAgentClient().UpdateProtectedFile(path);
		}

		/// <summary>
		/// Forwards the snapshot set id together with the request. If the snapshot was taken
		/// through another node, it still only reaches the first reachable node.
		/// </summary>
		public ProtectedVolumesCollection UpdateProtectedVolumeFiles( Guid snapshotSetId, VolumesProtectionRequest request )
		{
			return GetFirstReachableNodeAgentClient().UpdateProtectedVolumeFiles(snapshotSetId,request);
		}

		/// <summary>
		/// The returned id comes from whichever node answered, so it identifies that node's agent
		/// rather than the cluster as a whole.
		/// </summary>
		public Guid VerifyConnect( CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().VerifyConnect(cancellationToken);
		}

		public Guid VerifyConnectWithOptionalAuthentication( bool useNtlm, CancellationToken cancellationToken )
		{
			return GetFirstReachableNodeAgentClient().VerifyConnectWithOptionalAuthentication(useNtlm,cancellationToken);
		}

		public AgentMetadata VerifyCredentials( MetadataCredentials metadataCredentials )
		{
			return GetFirstReachableNodeAgentClient().VerifyCredentials(metadataCredentials);
		}

		public bool VerifyOracleInstanceCredentials( InstanceCredentials credentials )
		{
			return GetFirstReachableNodeAgentClient().VerifyOracleInstanceCredentials(credentials);
		}

		public void SetVirtualMachineProtectionSettings( VirtualMachineProtectionSettingsCollection virtualMachinesProtectionSettings, CancellationToken cancellationToken )
		{
			GetFirstReachableNodeAgentClient().SetVirtualMachineProtectionSettings(virtualMachinesProtectionSettings, cancellationToken);
		}

		/// <summary>
		/// Central routing helper that every forwarded method uses. It asks _agent for the first
		/// reachable node on each call and keeps no cached result.
		/// </summary>
		private IHyperVServerAgentClient GetFirstReachableNodeAgentClient()
		{
			IHyperVServerAgent agent = _agent.GetFirstReachableNode();
			// Yields null when no node is reachable, or when the node's client does not implement
			// IHyperVServerAgentClient. The forwarding methods call members on the result without
			// checking it, so in either case they fail with NullReferenceException.
			return agent?.GetAgentClient() as IHyperVServerAgentClient;
		}
	}
}
