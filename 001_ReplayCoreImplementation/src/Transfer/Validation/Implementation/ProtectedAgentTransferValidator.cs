/*
 * Validates a transfer request for a non-cluster protected machine before the transfer starts.
 * Validate reads the machine's summary metadata and treats requested volumes as unusable if they
 * are missing from it or are cluster disks. If every requested volume is unusable it throws.
 * Otherwise it removes the unusable ones from the request itself and raises an unreachable-volumes
 * event. It then refuses the transfer if the machine's cached metadata is missing, or if Oracle
 * databases on the remaining volumes are in backup mode. Because the request is edited in place,
 * any later step that uses the same request sees only the remaining volumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation
{
    /// <summary>
    /// Validates that no transfer request is initiated on missing volumes
    /// </summary>
    public sealed class ProtectedAgentTransferValidator : TransferRequestValidatorBase
    {
        private readonly IEventGenerator _eventGenerator;
        private readonly ICommonMetadataService _commonMetadataService;
        private readonly CancellationToken _cancellationToken;

        public ProtectedAgentTransferValidator(
            TransferRequest request,
            IAgentsProvider agentsProvider,
            ICommonMetadataService commonMetadataService,
            IEventGenerator eventGenerator,
            CancellationToken cancellationToken)
            : base(request, agentsProvider)
        {
            _eventGenerator = eventGenerator;
            _cancellationToken = cancellationToken;
            _commonMetadataService = commonMetadataService;
        }

        public override void Validate()
        {
            // The volume names come from summary metadata fetched with the shutdown token, so a
            // service shutdown can cancel this call.
            var protectedAgent = AgentsProvider.ProtectedAgents[Request.AgentId];
            VolumesCollection volumes = protectedAgent.GetSummaryMetadata(_cancellationToken).Volumes;
            var protectedVolumes = volumes.Select(x => x.Name).ToList();
            var unprotectedVolumeNames = new VolumeNameCollection();
            unprotectedVolumeNames.AddRange(Request.VolumeNames.Except(protectedVolumes));
            // Cluster disks are dropped even when they are in the metadata. Example: the request
            // has C, D and E, and the metadata has C plus D marked as a cluster disk, so E and D
            // are dropped.
            unprotectedVolumeNames.AddRange(volumes.Where(x => x.IsClusterDisk && Request.VolumeNames.Contains(x.Name)).Select(x => x.Name));

            
            // With an empty request list both counts are zero, so an empty request also throws
            // here. In the C, D, E example, 2 is not equal to 3, so the transfer continues with C
            // alone.
            if (unprotectedVolumeNames.Count() == Request.VolumeNames.Count)
            {
                Logger.Error(@"Cannot start transfer: cannot obtain the protected volumes from machine metadata");

                throw new ProtectedMachineTransferRequestValidationException(
                    TransferLocalization.ProtectedVolumesUnreachable);
            }

            if (unprotectedVolumeNames.Any())
            {
                // The collection is rebuilt and refilled in place rather than replaced, because
                // other code may hold a reference to the same request object.
                var modifiedVolumeNames = new VolumeNameCollection(Request.VolumeNames.Except(unprotectedVolumeNames));
                Request.VolumeNames.Clear();
                Request.VolumeNames.AddRange(modifiedVolumeNames);

                var eventInfo = new TransferEventDetailsInfo
                                    {
                                        AgentIds = new AgentIdsCollection { protectedAgent.Id },
                                        VolumeNames = unprotectedVolumeNames.ToString()
                                    };
                _eventGenerator.GenerateEvent<TransferUnreachableVolumesEvent, TransferEventDetailsInfo>(eventInfo);
            }

            // The Oracle check runs after the trimming, so only volumes that are still requested
            // are checked.
            VerifyOracleIfExist(Request);
        }

        private void VerifyOracleIfExist(TransferRequest request)
        {
            // An agent that is not found skips the Oracle check instead of failing.
            if (!AgentsProvider.ProtectedAgents.TryGetValue(request.AgentId, out var protectedAgent))
            {
                return;
            }

            // Missing cached metadata stops the transfer, because the Oracle state cannot be known
            // without it.
            AgentMetadata? agentMetadata = protectedAgent.GetCachedMetadata(true);

            if (agentMetadata is null)
            {
                string message = SafeFormatter.Format(
                    TransferLocalization.Culture,
                    TransferLocalization.AgentMetadataIsNull,
                    protectedAgent.DisplayName);

                throw new ArgumentException(message);
            }

            if (agentMetadata.IsOracleServerInstalled && agentMetadata.OracleMetadata is not null)
            {
                VolumeNameCollection volumeNames = request.VolumeNames;

                // The Oracle components are looked up one volume at a time. The query is lazy and
                // runs inside the foreach below.
                IEnumerable<Common.Contracts.Metadata.VolumeGroups.OracleComponents> oracleComponents =
                    volumeNames
                        .Select(volumeName =>
                                    _commonMetadataService.GetOracleServerComponentsForVolume(
                                        agentMetadata,
                                        volumeName,
                                        new Common.Contracts.Metadata.VolumeGroups.VolumeComponents
                                        {
                                            VolumeName = volumeName
                                        }))
                        .Select(x => x.OracleComponents);


                var databasesInBackupMode = new List<string>();

                foreach (Common.Contracts.Metadata.VolumeGroups.OracleComponents components in oracleComponents)
                {
                    // Instances without a database are skipped. Every database in backup mode, on
                    // any remaining volume, is collected so that one error can name them all.
                    databasesInBackupMode.AddRange(components.Instances
                                                              .Select(instance => instance.Database)
                                                              .Where(database
                                                                         => database is not null &&
                                                                            database.IsInBackupMode)
                                                              .Select(database => database.DatabaseName));
                }

                if (databasesInBackupMode.Any())
                {
                    string message = SafeFormatter.Format(
                        TransferLocalization.Culture,
                        TransferLocalization.OracleDatabasesInBackupMode,
                        string.Join(", ", databasesInBackupMode));

                    throw new ArgumentException(message);
                }
            }
        }
    }

    /// <summary>
    /// Thrown by Validate when none of the requested volumes can be transferred. It provides the
    /// usual exception constructors, including the serialization constructor.
    /// </summary>
    [Serializable]
    public class ProtectedMachineTransferRequestValidationException : ReplayException
    {
        public ProtectedMachineTransferRequestValidationException()
        {
        }

        public ProtectedMachineTransferRequestValidationException(string message)
            : base(message)
        {
        }

        public ProtectedMachineTransferRequestValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ProtectedMachineTransferRequestValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
