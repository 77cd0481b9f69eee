/*
 * Represents one Hyper-V virtual machine on the core and ties it to a parent Hyper-V server agent,
 * whose id is kept in a field and persisted in the protection settings. Initialize restores that
 * parent id and the resource type from settings, and SetParentHyperVServerAgent later repoints the
 * agent client at the parent's host and copies its certificate values. Volume operations share one
 * pattern: load the AgentProtectionConfiguration, hand it to HyperVProtectionHelper with the
 * parent agent, then store it back. GetMetadata also starts a background auto-protection pass that
 * adds newly seen disk volumes under the parent's schedule. Delete marks the VM as ignored on its
 * parent, may clear metadata on the agent, unprotects its volumes, drops SMB servers and
 * protection configuration, and then defers to the base delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Jobs;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Utilities;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.HyperV.Agents
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's normal class")]
	public class HyperVVirtualMachineAgent : BaseHyperVAgent, IHyperVVirtualMachineAgent
	{
		#region Fields

		/// <summary>
		/// One logger shared by every instance of this class.
		/// </summary>
		private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Static, so Delete's read of volume files, SMB-server deletion and
		/// protection-configuration deletion run one at a time across all instances of this class
		/// in the process.
		/// </summary>
		private static readonly object _staticLock = new object();

		/// <summary>
		/// Looked up by host URI when the parent server changes; a hit reuses that client instead
		/// of building a new one through AgentClientFactory.
		/// </summary>
		private readonly Dictionary<Uri, HyperVVirtualMachineAgentClient> _cachedAgentClients = new Dictionary<Uri, HyperVVirtualMachineAgentClient>();
		/// <summary>
		/// Guards the second check when starting _autoprotectionTask, so two concurrent GetMetadata
		/// calls cannot both start a task.
		/// </summary>
		private readonly object _autoprotectionTaskGate = new object();

		/// <summary>
		/// Guid.Empty means no parent. It is loaded in Initialize, persisted by
		/// SetParentHyperVServerAgent, and auto-protection does not start while it is empty.
		/// </summary>
		private Guid _parentAgentId;
		/// <summary>
		/// In-memory copy of ProtectionSettings.HyperVResourceType; the ResourceType setter keeps
		/// the two in step.
		/// </summary>
		private VirtualMachineResourceType _resourceType;
		/// <summary>
		/// Last auto-protection task started; a new one may start only when this is null or
		/// completed.
		/// </summary>
		private Task _autoprotectionTask;

		#endregion

		#region Constructors

		public HyperVVirtualMachineAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags) : base(agentId, agentClient, machineFlags)
		{
		}

		#endregion

		#region IHyperVVirtualMachineAgent implementation

		[ExternalDependency]
		public Contracts.HyperV.IHyperVProtectionHelper HyperVProtectionHelper { get; set; }

		[ExternalDependency]
		public IWhiteLabelingService WhiteLabelingService { get; set; }

		public override AgentType AgentType => AgentType.HyperVVirtualMachine;

		/// <summary>
		/// The Protected flag is added on every read, whatever the base flags are.
		/// </summary>
		public override MachineFlags MachineFlags => base.MachineFlags | MachineFlags.Protected;

		public override Guid ParentAgentId
		{
			get
			{
				return _parentAgentId;
			}
		}

		/// <summary>
		/// Not cached: every get and set goes straight to the persisted VM protection settings.
		/// </summary>
		public Guid VirtualMachineId
		{
			get
			{
				AgentHyperVVirtualMachineProtectionSettings settings = Configuration.HyperVVirtualMachineProtectionSettings.Get();
				return settings.VirtualMachineId;
			}
			set
			{
				Configuration.HyperVVirtualMachineProtectionSettings.Change(s => s.VirtualMachineId = value);
			}
		}

		public VirtualMachineResourceType ResourceType
		{
			get { return _resourceType; }
			// Persisting here, as well as setting the field, is what lets Initialize restore the
			// value after a restart.
			set
			{
				_resourceType = value;

				Configuration.ProtectionSettings.Change(settings => { settings.HyperVResourceType = _resourceType; });
			}
		}

		/// <summary>
		/// A SharedVolumes VM yields Guid.Empty. Otherwise this is the parent's cluster id, and
		/// Guid.Empty when there is no parent or the parent is not in a cluster.
		/// </summary>
		public override Guid ParentClusterId
		{
			get
			{
				if (ResourceType == VirtualMachineResourceType.SharedVolumes)
				{
					// this is not related to a particular server
					// it can be moved from one server to another
					// based on cluster loadbalancing algorithms
					return Guid.Empty;
				}

				IHyperVServerAgent parentServerAgent = GetParentHyperVServerAgent();
				return parentServerAgent?.ClusterAgent == null ? Guid.Empty : parentServerAgent.ClusterAgent.Id;
			}
		}

		/// <summary>
		/// A null parent only stores and persists Guid.Empty and leaves the client untouched. For
		/// example, if the client points at host "hv1" and the new parent's HostName is "hv2", the
		/// descriptor is cloned with "hv2", HostUri is persisted and the client is swapped before
		/// the certificates are copied.
		/// </summary>
		public void SetParentHyperVServerAgent(IHyperVServerAgent newParent)
		{
			_parentAgentId = newParent?.Id ?? Guid.Empty;

			Configuration.ProtectionSettings.Change(setting => setting.ParentAgentId = _parentAgentId);

			IHyperVVirtualMachineAgentClient agentClient = GetAgentClient();
			if (newParent != null)
			{
				String hostName = newParent.HostName;

				// String != is an ordinal, case-sensitive comparison, so hosts that differ only in
				// letter case still trigger a client swap.
				if (agentClient.Uri.Host != hostName)
				{
					AgentDescriptor newDescriptor = agentClient.AgentDescriptor.CloneWithNewHostName(hostName);

					Configuration.ProtectionSettings.Change(setting => setting.HostUri = newDescriptor.HostUri);

					IAgentClient newAgentClient = !_cachedAgentClients.ContainsKey(newDescriptor.HostUri)
						? AgentClientFactory.Create(newDescriptor)
						: _cachedAgentClients[newDescriptor.HostUri];

					SetAgentClient(newAgentClient);
				}

				// Runs even when the host is unchanged, so the certificate values are recopied
				// from the parent on every reassignment.
				ConfigureSettings(newParent);
			}
		}

		#endregion

		#region Overrides of BaseAgent

		#region Overrides of BaseAgent

		/// <summary>
		/// Repairs the parent server's pairing first. It then pairs through a client built from the
		/// given descriptor, persists the credentials and host, installs a client that carries the
		/// core's client certificate, and marks the agent Online. Any failure is rethrown as an
		/// InvalidOperationException with a pairing error message.
		/// </summary>
		public override void Repair(AgentDescriptor agentDescriptor)
		{
			try
			{
				// ensure that the pair for parent hyper-v server agent is OK
				IHyperVServerAgent parentHyperVServerAgent = GetParentHyperVServerAgent();
				parentHyperVServerAgent.Repair(parentHyperVServerAgent.Descriptor);

				IAgentClient agentClient = AgentClientFactory.Create(agentDescriptor);
				System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate = CertificateService.GetClientCertificate();
				AgentPairingSettings agentPairingSettings = new AgentPairingSettings
				{
					AgentId = Id, CoreName = Environment.MachineName, CoreId = MetadataCacheService.GetCoreMetadata().CoreId, CoreClientCertificateThumbprint = CertificateService.GetClientCertificateThumbprint(), SerializedClientCertificate = CertificateService.SerializeCertificate(clientCertificate)
				};

				// Inside the callback, settings are written only after Pair returns without
				// throwing, so a failed pairing leaves the stored credentials and HostUri as they
				// were.
				AgentClientSend(() =>
				{
					agentClient.Pair(agentPairingSettings, CancellationToken.None);
					Configuration.ProtectionSettings.Change(settings =>
					{
						settings.Credentials = agentDescriptor.Credentials;
						settings.MetadataCredentials.DefaultCredentials = agentDescriptor.MetadataCredentials.DefaultCredentials;
						settings.HostUri = agentDescriptor.HostUri;
					});
					SetAgentClient(AgentClientFactory.Create(agentDescriptor, clientCertificate));
					SetAgentStatus(AgentStatus.Online, true);
					return Status;
				});
			}
			catch (Exception e)
			{
				// The message reports the host from the current Descriptor, not the one passed in.
				throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPairingError, Descriptor.HostUri), e);
			}
		}

		/// <summary>
		/// Two agents are equal only when their runtime types match exactly and their Ids match, so
		/// an instance of a derived class never equals a base-class instance.
		/// </summary>
		public override Boolean Equals(Object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((HyperVVirtualMachineAgent)obj);
		}

		/// <summary>
		/// Hashes the Id alone, which agrees with Equals comparing only Id.
		/// </summary>
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Looks up _parentAgentId among the known server agents. ParentClusterId and Delete treat
		/// a null result as "no parent".
		/// </summary>
		public IHyperVServerAgent GetParentHyperVServerAgent()
		{
			return AgentsProvider.HyperVServerAgents.GetValueOrDefault(_parentAgentId);
		}

		#endregion

		#region Overrides of BaseAgent
		public override void Initialize()
		{
			// the order of operations is necessary because some of methods can call abstract methods of the current class
			// which requires initialized instance
			base.Initialize();

			// When no settings are stored, both fields keep their defaults, so the parent id stays
			// Guid.Empty.
			AgentProtectionSettings settings = Configuration.ProtectionSettings.Get();
			if (settings != null)
			{
				_parentAgentId = settings.ParentAgentId;
				_resourceType = settings.HyperVResourceType;
			}
		}

		/// <summary>
		/// Undoes the ignore entry that Delete adds on the parent. It then copies the server
		/// thumbprint and the client certificate and thumbprint from the parent's settings into
		/// this VM's settings and writes the whole object back with Set.
		/// </summary>
		public void ConfigureSettings(IHyperVServerAgent parentSever)
		{
			parentSever.HyperVProtectionSettings.Change(s => s.IgnoredVirtualMachines.Remove(Id));

			AgentProtectionSettings parentSeverSettings = parentSever.Configuration.ProtectionSettings.Get();
			AgentProtectionSettings vmSettings = Configuration.ProtectionSettings.Get();
			vmSettings.ServerCertificateThumbprint = parentSeverSettings.ServerCertificateThumbprint;
			vmSettings.ClientCertificate = parentSeverSettings.ClientCertificate;
			vmSettings.ClientCertificateThumbprint = parentSeverSettings.ClientCertificateThumbprint;

			Configuration.ProtectionSettings.Set(vmSettings);
		}

		/// <summary>
		/// Intentionally empty for a VM agent.
		/// </summary>
		public override void DisableAllVolumesLogging(CancellationToken cancellationToken)
		{
		}

		/// <summary>
		/// The metadata is fetched first; auto-protection then starts in the background, and the
		/// result is returned without waiting for it.
		/// </summary>
		public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
		{
			AgentMetadata result = base.GetMetadata(cancellationToken);
			StartAutoProtectVolumes();
			return result;
		}

		/// <summary>
		/// Order matters: mark the VM ignored on the parent, clear agent metadata, unprotect
		/// volumes, remove SMB servers and protection config, then run the base delete.
		/// </summary>
		public override void Delete(Boolean deleteRecoveryPoints, Boolean keepTrackingChanges = false)
		{
			IHyperVServerAgent parentServerAgent = GetParentHyperVServerAgent();
			if (parentServerAgent != null)
			{
				AgentHyperVServerProtectionSettings oldParentSettings = parentServerAgent.HyperVProtectionSettings.Get();
				if (oldParentSettings != null)
				{
					// The Id is added to the ignored list only when the parent has Hyper-V
					// settings stored.
					parentServerAgent.HyperVProtectionSettings.Change(x => x.IgnoredVirtualMachines.Add(Id));
				}

				// Runs before unprotecting, while the parent's cluster metadata can still show
				// this VM on protected shared disks.
				ClearCachedMetadataIfNeeded(parentServerAgent);
			}

			// With keepTrackingChanges set, the parent keeps its volume protection for this VM.
			if (!keepTrackingChanges)
			{
				UnprotectVirtualMachineVolumes(parentServerAgent);
			}

			lock (_staticLock)
			{
				// Only volumes that have file associations, meaning VolumeFiles is not null, are
				// passed on for SMB-server cleanup.
				IEnumerable<AgentVolume> sharedVolumes = Configuration.OfProtection.Get().ProtectionGroups.SelectMany(x => x.VolumeNames).Where(x => x.VolumeFiles != null);
				DeleteRelatedSmbServersFor(sharedVolumes);

				// Deleted inside the lock, after the volume list above has been read from it.
				Configuration.OfProtection.Delete();
			}
			base.Delete(deleteRecoveryPoints, keepTrackingChanges);
		}

		#endregion

		#region Show

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object[])", Justification = "For debug.")]
		public override String ToString()
		{
			// Reads the host from the live agent client, so formatting needs a client to be set.
			return String.Format("Vm: '{0}' id: '{1}' agentCLient host: '{2}'{3}.", DisplayName, Id, GetAgentClient().Uri.Host, Environment.NewLine);
		}

		#endregion

		#endregion

		#region Overrides of BaseAgent

		/// <summary>
		/// The explicit cast throws InvalidCastException if the base client is not a Hyper-V VM
		/// client.
		/// </summary>
		public IHyperVVirtualMachineAgentClient GetAgentClient()
		{
			return (IHyperVVirtualMachineAgentClient)base.GetAgentClient();
		}

		#endregion

		#region Implementation of IHyperVVirtualMachineAgent

		/// <summary>
		/// The helper works on the configuration object in place, and the Set afterwards persists
		/// its changes; skipping the Set would lose them.
		/// </summary>
		public void ProtectVolumes(VolumeNameCollection volumesToProtect)
		{
			AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
			IHyperVServerAgent parentHyperVServerAgent = GetParentHyperVServerAgent();

			HyperVProtectionHelper.ProtectVolumes(volumesToProtect, parentHyperVServerAgent, configuration, Id, ResourceType, Descriptor);

			Configuration.OfProtection.Set(configuration);
		}

		/// <summary>
		/// Without cached volume metadata the method logs a warning and returns without saving.
		/// Otherwise every volume already in any protection group is passed to the helper as
		/// already associated.
		/// </summary>
		public void UpdateProtectedFiles(IEnumerable<Guid> snapshotSetIds)
		{
			AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();
			IHyperVServerAgent parentHyperVServerAgent = GetParentHyperVServerAgent();
			AgentMetadata agentMetadata = GetCachedMetadata();
			if ((agentMetadata == null) || (agentMetadata.Volumes == null))
			{
				_logger.Warn("Unable to update protected files for the '{0}' because volume metadata is not available.", DisplayName);
				return;
			}

			AgentVolumeCollection alreadyAssociatedVolumes = new AgentVolumeCollection(configuration.ProtectionGroups.SelectMany(pg => pg.VolumeNames));
			HyperVProtectionHelper.UpdateProtectedFiles(snapshotSetIds, alreadyAssociatedVolumes, parentHyperVServerAgent, ResourceType, agentMetadata, Descriptor);

			Configuration.OfProtection.Set(configuration);
		}

		/// <summary>
		/// Same load, call helper, save pattern as ProtectVolumes; the helper's result is returned
		/// after the configuration is persisted.
		/// </summary>
		public Contracts.HyperV.PauseResumeProtectionResult PauseProtection(VolumeNameCollection volumeNames)
		{
			AgentProtectionConfiguration agentConfiguration = Configuration.OfProtection.Get();
			IHyperVServerAgent agent = GetParentHyperVServerAgent();
			Contracts.HyperV.PauseResumeProtectionResult result = HyperVProtectionHelper.PauseProtection(volumeNames, agentConfiguration, ResourceType, agent, Descriptor);

			Configuration.OfProtection.Set(agentConfiguration);

			return result;
		}

		/// <summary>
		/// Mirror of PauseProtection and uses the same persistence pattern.
		/// </summary>
		public Contracts.HyperV.PauseResumeProtectionResult ResumeProtection(VolumeNameCollection volumeNames)
		{
			AgentProtectionConfiguration agentConfiguration = Configuration.OfProtection.Get();
			IHyperVServerAgent agent = GetParentHyperVServerAgent();
			Contracts.HyperV.PauseResumeProtectionResult result = HyperVProtectionHelper.ResumeProtection(volumeNames, agentConfiguration, ResourceType, agent, Descriptor);

			Configuration.OfProtection.Set(agentConfiguration);

			return result;
		}

		/// <summary>
		/// Keeps only the configured volumes whose GuidName is in volumeNames, and returns if none
		/// match or the parent's client is not a server client. For each volume with files, the
		/// parent lists its virtual disk paths for the first snapshot set, and only files on those
		/// paths survive. For example, files A.vhdx and B.vhdx with a returned list of A.vhdx leave
		/// just A.vhdx.
		/// </summary>
		public void RemoveObsoleteVolumeFiles(IEnumerable<Guid> snapshotSetIds, ICollection<VolumeName> volumeNames)
		{
			AgentProtectionConfiguration configuration = Configuration.OfProtection.Get();

			List<AgentVolume> virtualVolumesToProcess = configuration.ProtectionGroups.SelectMany(pg => pg.VolumeNames).Where(av => volumeNames.Any(vn => vn.GuidName == av.GuidName)).ToList();

			if (virtualVolumesToProcess.IsNullOrEmpty())
			{
				return;
			}

			IHyperVServerAgent parentHyperVServerAgent = GetParentHyperVServerAgent();
			IHyperVServerAgentClient parentAgentClient = parentHyperVServerAgent.GetAgentClient() as IHyperVServerAgentClient;

			if (parentAgentClient == null)
			{
				return;
			}

			ValidateAgentVersion(new Version(6, 2), parentHyperVServerAgent.DisplayName);

			//Get existing volume files
			foreach (AgentVolume av in virtualVolumesToProcess)
			{
				if (av.VolumeFiles == null)
				{
					continue;
				}

				// get list of virtual disk for the volume
				IEnumerable<String> virtualDiskPaths = parentAgentClient.GetVirtualDiskPaths(snapshotSetIds.First(), av.GuidName);
				av.VolumeFiles = new VolumeFilesCollection(av.VolumeFiles.Where(volumeFile => virtualDiskPaths.Contains(volumeFile.VirtualDiskPath)));
			}

			Configuration.OfProtection.Set(configuration);
		}

		#endregion

		#region protected methods

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "No")]
		protected bool Equals(HyperVVirtualMachineAgent other)
		{
			return Id == other.Id;
		}

		#endregion

		/// <summary>
		/// Deletion is queued as a background job naming the parent server and this agent, rather
		/// than done inline.
		/// </summary>
		protected override void ExecuteDeleteAgentJob(Boolean deleteRecoveryPoints, Boolean keepTrackingChanges = false)
		{
			DeleteHyperVAgentJobRequest jobRequest = new DeleteHyperVAgentJobRequest
			{
				DeleteRecoveryPoints = deleteRecoveryPoints,
				KeepTrackingChanges = keepTrackingChanges,
				ServerId = ParentAgentId,
				AgentIds = new AgentIdsCollection { Id }
			};

			BackgroundJobService.PushJobToStart(jobRequest);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// With no parent this does nothing. A standalone parent gets the request alone; in a
		/// cluster, the same request is sent to every protected cluster node.
		/// </summary>
		private void UnprotectVirtualMachineVolumes(IHyperVServerAgent parentServerAgent)
		{
			if (parentServerAgent == null)
			{
				return;
			}

			IEnumerable<AgentVolume> virtualVolumes = Configuration.OfProtection.Get().ProtectionGroups.SelectMany(pg => pg.VolumeNames);
			VolumesUnprotectRequest request = HyperVProtectionHelper.CreateVolumesUnprotectRequest(virtualVolumes, Id);

			if (parentServerAgent.ClusterAgent == null)
			{
				HyperVProtectionHelper.TryUnprotectVirtualMachineVolumes(parentServerAgent, request);
			}
			else
			{
				foreach (IHyperVServerAgent serverAgent in parentServerAgent.ClusterAgent.ProtectedClusterNodes)
				{
					HyperVProtectionHelper.TryUnprotectVirtualMachineVolumes(serverAgent, request);
				}
			}
		}

		/// <summary>
		/// Metadata is cleared only when a client exists and IsNeedToClearCachedMetadata agrees.
		/// </summary>
		private void ClearCachedMetadataIfNeeded(IHyperVServerAgent parentServerAgent)
		{
			IHyperVVirtualMachineAgentClient agentClient = GetAgentClient();
			if (agentClient != null)
			{
				Boolean needToClearCachedMetadata = IsNeedToClearCachedMetadata(parentServerAgent);

				if (needToClearCachedMetadata)
				{
					agentClient.ClearMetadata();
				}
			}
		}

		/// <summary>
		/// Answers true for a standalone parent, an offline cluster, or missing cluster Hyper-V
		/// metadata. It answers false only when some protected shared VHDX lists this VM's Id. For
		/// example, a protected shared disk whose VirtualMachineIds contains Id keeps the metadata.
		/// </summary>
		private Boolean IsNeedToClearCachedMetadata(IHyperVServerAgent parentServerAgent)
		{
			if (parentServerAgent.ClusterAgent == null)
			{
				// the server is standalone, so the metadata on the agent must be cleared
				return true;
			}

			AgentSummaryMetadata sumMetadata;
			try
			{
				sumMetadata = parentServerAgent.ClusterAgent.GetCachedSummaryMetadata();
			}
			catch (AgentIsOfflineException ex)
			{
				_logger.ErrorException(ex, "Cannot get metadata for '{0}'.");
				return true;
			}

			if ((sumMetadata == null) || (sumMetadata.HyperVServerMetadata == null))
			{
				return true;
			}

			HyperVSharedVhdxCollection sharedVirtualDisks = sumMetadata.HyperVServerMetadata.SharedVirtualDisks;
			return sharedVirtualDisks.Any(sd => sd.IsProtected && sd.VirtualMachineIds.Contains(Id)) ? false : true;
		}

		/// <summary>
		/// A volume whose VolumeFiles is null has no associated files yet; only those volumes are
		/// passed to ProtectVolumes.
		/// </summary>
		private void ProtectVolumeFilesIfNeeded()
		{
			AgentProtectionGroupConfigurationCollection protectionGroups = Configuration.OfProtection.Get().ProtectionGroups;

			AgentVolume[] unprotectedVolumes = protectionGroups
				.SelectMany(x => x.VolumeNames)
				.Where(x => x.VolumeFiles == null)
				.ToArray();

			if (unprotectedVolumes.Any())
			{
				VolumeNameCollection volumesToProtect = new AgentVolumeCollection(unprotectedVolumes)
					.AsVolumeNames();

				ProtectVolumes(volumesToProtect);
			}
		}

		/// <summary>
		/// Starts nothing unless auto-protection is on, protection is not paused and a parent is
		/// set. The unlocked check avoids taking the lock in the common case, and the locked
		/// recheck stops two callers from both starting a task.
		/// </summary>
		private void StartAutoProtectVolumes()
		{
			if (!Configuration.HyperVVirtualMachineProtectionSettings.Get().IsAutoProtected || Configuration.OfProtection.Get().IsPaused || ParentAgentId == Guid.Empty)
			{
				return;
			}

			if ((_autoprotectionTask == null) || _autoprotectionTask.IsCompleted)
			{
				lock (_autoprotectionTaskGate)
				{
					if ((_autoprotectionTask == null) || _autoprotectionTask.IsCompleted)
					{
						_autoprotectionTask = Task.Factory.StartNew(AutoProtectVolumes).IgnoreExceptions();
						return;
					}
				}
			}

			// Reached only when a task is still running, whether at the first check or the second.
			_logger.Trace("Unable to start auto-protection for the agent '{0}' because another auto-protection task is already running", DisplayName);
		}

		private void AutoProtectVolumes()
		{
			_logger.Debug("Start volumes auto-protection for the agent '{0}'", DisplayName);

			// when task is running the task is waiting when the volumes list will be updated
			// we should to avoid multiple updating and break waiting cycle
			MetadataCacheService.WaitForAgentMetadataUpdateTask(Id);

			// Without cached metadata there is no volume list to compare, so the pass ends.
			AgentMetadata metadata = GetCachedMetadata();
			if (metadata == null)
			{
				return;
			}

			// New volumes get the schedule configured for auto-protection on the parent server.
			TransferScheduleConfiguration scheduleConfiguration = GetParentHyperVServerAgent().Configuration.HyperVServerProtectionSettings.Get().AutoProtectedTransferScheduleConfiguration;

			String[] protectedVolumes = Configuration.OfProtection.Get().ProtectionGroups
				.SelectMany(pg => pg.VolumeNames.Select(vn => vn.GuidName))
				.ToArray();
			// A volume counts as known if it was recorded earlier or is already protected. For
			// example, disk volumes v1, v2 and v3, with v1 known and v2 protected, leave only v3
			// as unprotected.
			String[] knownVolumes = Configuration.HyperVVirtualMachineProtectionSettings.Get().KnownVolumeNames
				.Select(v => v.GuidName)
				.Union(protectedVolumes)
				.ToArray();

			IEnumerable<String> volumes = metadata.Disks.SelectMany(d => d.VolumeNames.Select(vn => vn.GuidName));
			String[] unprotectedVolumes = volumes.Where(v => !knownVolumes.Contains(v)).ToArray();
			List<String> protectableVolumes = CheckRemoteServersProtection(unprotectedVolumes, metadata);

			//Check is new volumes are exist.
			if (protectableVolumes.Count == 0)
			{
				_logger.Debug("New volumes was not found '{0}'", DisplayName);
				return;
			}

			//Protect new volumes and files attached to them
			GuidNameCollection volumesToProtect = new GuidNameCollection(protectableVolumes.Select(v => new VolumeGuidName { GuidName = v }));
			// The new volumes are added with the parent's schedule; then any protected volume
			// still lacking VolumeFiles gets its files protected.
			Configuration.OfProtection.SetOrUpdateSchedule(volumesToProtect, scheduleConfiguration, false);
			ProtectVolumeFilesIfNeeded();

			//Update configuration
			Configuration.HyperVVirtualMachineProtectionSettings.Change(s => s.KnownVolumeNames = new VolumeNameCollection(metadata.Disks.SelectMany(d => d.VolumeNames).Union(s.KnownVolumeNames)));
		}

		/// <summary>
		/// Starts from all candidates. A volume not found as a HyperVDeviceAsVolume, or not remote,
		/// stays protectable. For a remote volume, the first possible owner host not found among
		/// known agents drops it: it is recorded as known, and a warning and an event are raised
		/// once.
		/// </summary>
		private List<String> CheckRemoteServersProtection(String[] unprotectedVolumes, AgentMetadata metadata)
		{
			List<String> protectableVolumes = new List<String>(unprotectedVolumes);

			foreach (String unprotectedVolume in unprotectedVolumes)
			{
				//Finding unprotected volume is on remote machine
				HyperVDeviceAsVolume volume = metadata.Volumes.OfType<HyperVDeviceAsVolume>().FirstOrDefault(vol => vol.Name.GuidName == unprotectedVolume);
				if (volume == null)
				{
					continue;
				}

				//Checking volume is remote on unprotected machine
				if (volume.IsRemote)
				{
					foreach (String pos in volume.PossibleOwnerHosts)
					{
						IAgent owner = AgentsProvider.AllKnownAgents.FindByHostName(pos);
						if (owner == null)
						{
							//Associate sharedVolume to configuration
							Configuration.HyperVVirtualMachineProtectionSettings.Get().KnownVolumeNames.Add(volume.Name);

							protectableVolumes.Remove(unprotectedVolume);
							_logger.Warn("Unprotected machine '{0}' is detected which prevents the transfer of new backups for virtual disks located on this machine. To continue backing up please protect '{0}'.", pos);

							HyperVEventDetailsInfo details = new HyperVEventDetailsInfo(pos);
							EventGenerator.GenerateEvent<HyperVSkipRemoteVolumeProtectionEvent, HyperVEventDetailsInfo>(details);
							// Stops at the first unknown owner, so each volume yields at most one
							// warning and one event.
							break;
						}
					}
				}
			}

			return protectableVolumes;
		}

		void ValidateAgentVersion(Version supportedAgentVersion, String agentName)
		{
			Version dummyVersion = new Version(1, 0, 0, 0);
			var agentMetadata = MetadataCacheService.GetAgentMetadata(Id);
			Version agentVersion = agentMetadata.Version;

			if (agentVersion < supportedAgentVersion && agentVersion != dummyVersion)
			{
				String formattedError = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ErrorUpgradeAgentsVersion, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, agentName, MetadataCacheService.GetCoreMetadata().Version);

				throw new InvalidHyperVAgentVersionException(formattedError);
			}
		}
	}
}
