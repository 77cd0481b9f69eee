using Replay.Common.Constants;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Implementation.VirtualDiskDriver;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.RemoteMount;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Mounts
{
    public class RemoteMountService : BaseService, IRemoteMountService
    {
        private readonly IEventGenerator _eventGenerator;        
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IReplayEngineService _replayEngineService;
        private readonly ILocalMountService _localMountService;
        private readonly IBackupRepositoryService _backupRepositoryService;
        private readonly ConcurrentList<IRemoteMountItem> _remoteMountItemCollection = new ConcurrentList<IRemoteMountItem>();
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();


        public RemoteMountService(
            IEventGenerator eventGenerator,
            IRecoveryPointsProvider recoveryPointsProvider,
            IAgentsProvider agentsProvider,
            IReplayEngineService replayEngineService,
            ILocalMountService localMountService,
            IBackupRepositoryService backupRepositoryService)
        {
            _eventGenerator = eventGenerator;
            _recoveryPointsProvider = recoveryPointsProvider;
            _agentsProvider = agentsProvider;
            _replayEngineService = replayEngineService;
            _localMountService = localMountService;
            _backupRepositoryService = backupRepositoryService;
        }

        public void AddRemoteMountItem(RemoteMountAddRequest request)
        {
            //Removal of duplicated mount points
            var volumeImage = _recoveryPointsProvider.FindVolumeImage(request.VolumeImageId);
            if (_localMountService.GetMounts().Any(x => x.MountedVolume.GuidName == request.MountedVolumeGuidName))
            {
                return;
            }

            AgentInfo matchingAgentInfo = null;
            try
            {
                matchingAgentInfo = GetAllAgentsInfo().SingleOrDefault(x => x.Id == Guid.Parse(request.AgentId));
            }
            catch (InvalidOperationException)
            {
                _logger.Debug("Failed to find agent with Id: \"{0} \".", request.AgentId);
            }

            var matchingReplayConnections = GetMatchingReplayConnections(volumeImage, matchingAgentInfo);

            if (matchingReplayConnections != null && matchingReplayConnections.Any())
            {
                using (_remoteMountItemCollection.LockForWrite())
                {
                    _remoteMountItemCollection.Add(new RemoteMountItem(matchingReplayConnections)
                    {
                        Id = Guid.NewGuid(),
                        MountType = request.MountType,
                        MountedVolumeDisplayName = request.MountedVolumeDisplayName,
                        MountedVolumeGuidName = request.MountedVolumeGuidName,
                        RemoteMachineIpAddress = request.RemoteMachineIpAddress,
                        AgentInfo = matchingAgentInfo,
                        VolumeImage = volumeImage,
                        RecoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(volumeImage.RecoveryPointId, false),
                    });
                }

                _eventGenerator.GenerateEvent<AddRemoteMountEvent, RemoteMountEventDetailsInfo>(new RemoteMountEventDetailsInfo(request.RemoteMachineIpAddress, request.MountType.ToLocalizedString(), request.MountedVolumeDisplayName));
                _logger.Debug("Remote mount point {0} from {1} was added", request.MountedVolumeDisplayName, request.RemoteMachineIpAddress);
            }
            else
            {
                _logger.Debug("Could not match connection to mount point {0} from {1}.", request.MountedVolumeDisplayName, request.RemoteMachineIpAddress);
            }
        }

        public void Disconnect(Guid remoteMountItemId)
        {
            Disconnect(remoteMountItemId, false);
        }

        public void DisconnectAll()
        {
            var remoteMountItems = _remoteMountItemCollection.ToList();
            foreach (var remoteMountItem in remoteMountItems)
            {
                remoteMountItem.Disconnect();

                using (_remoteMountItemCollection.LockForWrite())
                {
                    _remoteMountItemCollection.Remove(remoteMountItem);
                }
            }

            _eventGenerator.GenerateEvent<RemoteDisconnectAllEvent, RemoteMountEventDetailsInfo>(new RemoteMountEventDetailsInfo());
        }

        public void DisconnectAll(Guid agentId)
        {
            var remoteMountItems = _remoteMountItemCollection.Where(remoteMount => remoteMount.AgentInfo.Id == agentId).ToList();
            foreach (var remoteMountItem in remoteMountItems)
            {
                remoteMountItem.Disconnect();

                using (_remoteMountItemCollection.LockForWrite())
                {
                    _remoteMountItemCollection.Remove(remoteMountItem);
                }
            }

            _eventGenerator.GenerateEvent<RemoteDisconnectAllForAgentEvent, RemoteMountEventDetailsInfo>(new RemoteMountEventDetailsInfo(agentId, GetAllAgentsInfo().First(x => x.Id == agentId).DisplayName));
        }

        public void DisconnectAllForRepository(Guid repositoryId)
        {
            var remoteMountItems = _remoteMountItemCollection.Where(remoteMount => remoteMount.VolumeImage != null && remoteMount.VolumeImage.RepositoryId == repositoryId).ToList();

            ParallelOptions parallelOptions = new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 };

            Parallel.ForEach(remoteMountItems, parallelOptions, item =>
                                                {
                                                    var tasks = item.Disconnect().ToArray();
                                                    try
                                                    {
                                                        Task.WaitAll(tasks);
                                                        using (_remoteMountItemCollection.LockForWrite())
                                                        {
                                                            _remoteMountItemCollection.Remove(item);
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        foreach (var task in tasks)
                                                        {
                                                            task?.Dispose();
                                                        }
                                                    }
                                                });

            if (remoteMountItems.Any())
            {
                _eventGenerator.GenerateEvent<RemoteDisconnectAllForRepositoryEvent, RemoteMountEventDetailsInfo>(new RemoteMountEventDetailsInfo(repositoryId));
            }
        }

        public IEnumerable<IRemoteMountItem> GetRemoteMounts()
        {
            UpdateRemoteMounts();
            return _remoteMountItemCollection;
        }

        public IEnumerable<IRemoteMountItem> GetRemoteMounts(Guid agentId)
        {
            UpdateRemoteMounts();
            var remoteItems = _remoteMountItemCollection.Where(remoteMount => remoteMount.AgentInfo.Id == agentId);

            return remoteItems;
        }

        public void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds)
        {
            if (mountType != MountType.FullVolume && mountType != MountType.HybridVolumeRolling)
            {
                return;
            }

            var remoteMountInfoCollection = _remoteMountItemCollection
                                            .Where(remoteMount => volumeImageIds.Contains(remoteMount.VolumeImage.Id))
                                            .Select(item => item.MountInfo)
                                            .ToArray();

            var errorMsgsBuilder = new List<string>();
            foreach (var remoteMountInfo in remoteMountInfoCollection)
            {
                var remoteMountType = new List<string>();
                if (mountType == MountType.FullVolume && remoteMountInfo.MountType == MountType.HybridVolumeRolling)
                {
                    remoteMountType.Add(MountType.HybridVolumeRolling.ToLocalizedString());
                }

                if (remoteMountInfo.MountType == MountType.FullVolume)
                {
                    remoteMountType.Add(MountType.FullVolume.ToLocalizedString());
                }

                if (remoteMountType.Any())
                {
                    errorMsgsBuilder.Add(SafeFormatter.Format(MountsLocalization.Culture, VirtualDiskDriverLocalization.VolumeAlreadyMountedAsWritable, remoteMountInfo.VolumeImageInfo.VolumeDisplayName, string.Join(", ", remoteMountType), remoteMountInfo.RemoteMachineIpAddress, mountType.ToLocalizedString()));
                }
            }

            if (errorMsgsBuilder.Any())
            {
                var sb = new StringBuilder();
                sb.AppendLine(MountsLocalization.VolumesCannotBeMounted);
                foreach (var errString in errorMsgsBuilder)
                {
                    sb.AppendLine(SafeFormatter.Format(MountsLocalization.Culture, "- {0}", errString));
                }
                throw new InvalidOperationException(sb.ToString());
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should not throw")]
        private void Disconnect(Guid remoteMountItemId, bool waitForCompletion = false)
        {
            var remoteMountItem = _remoteMountItemCollection.FirstOrDefault(remoteMount => remoteMount.Id == remoteMountItemId);

            if (remoteMountItem == null)
            {
                // Should not happen
                throw new InvalidOperationException(MountsLocalization.CannotFindRemoteMount);
            }

            if (waitForCompletion)
            {
                // await completion
                var tasks = remoteMountItem.Disconnect();
                foreach (var task in tasks)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceException(ex, "Error while waiting for disconnect task.");
                    }
                }
            }
            else
            {
                // fire and forget
                remoteMountItem.Disconnect();
            }

            using (_remoteMountItemCollection.LockForWrite())
            {
                _remoteMountItemCollection.Remove(remoteMountItem);
            }

            _eventGenerator.GenerateEvent<RemoteDisconnectEvent, RemoteMountEventDetailsInfo>(new RemoteMountEventDetailsInfo(remoteMountItem.RemoteMachineIpAddress, remoteMountItem.MountType.ToLocalizedString(), remoteMountItem.MountedVolumeDisplayName));
        }

        private IEnumerable<AgentInfo> GetAllAgentsInfo()
        {
            var result = _agentsProvider.AllAgents.Select(x => x.Value.GetInfo());

#if !NotForServices
            var backupAgents = GetBackupAgentsInfo();
            result = result.Union(backupAgents);
#endif

            return result;            
        }

#if !NotForServices
        private IEnumerable<AgentInfo> GetBackupAgentsInfo()
        {
            var backupAgents = _backupRepositoryService.Repositories.SelectMany(x => x.Value.AgentsGroupInfo.Agents);

            var result = new List<AgentInfo>();
            foreach (var agent in backupAgents)
            {
                result.Add(new AgentInfo()
                {
                    Id = agent.Id,
                    DisplayName = agent.DisplayName,
                    AgentType = agent.AgentType,
                    RepositoryId = agent.RepositoryInfo.Id,
                    RepositoryName = agent.RepositoryInfo.RepositoryName,
                    RepositoryType = agent.RepositoryInfo.RepositoryType
                });
            }

            return result;
        }
#endif

        private IEnumerable<IReplayEngineConnection> GetMatchingReplayConnections(IVolumeImage volumeImage, AgentInfo agentInfo)
        {
            var currentConnections = _replayEngineService.GetCurrentConnections();
            var connectionsInMountItem = _remoteMountItemCollection.SelectMany(x => x.Connections);

            var availableConnections = currentConnections.Except(connectionsInMountItem);

            var matchingConnections = availableConnections.Where(x => x.MountedImage != null
                                    && x.MountedImage.Id == volumeImage.Id
                                    && agentInfo != null
                                    && x.MountedImageAgentId == agentInfo.Id);

            return matchingConnections;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch all exceptions")]
        private void UpdateRemoteMounts()
        {
            var remoteMountItemList = _remoteMountItemCollection.ToList();
            foreach (var remoteMountItem in remoteMountItemList)
            {
                //Download Remote Mount is based on connection to replication engine.
                //When remote mount is disconnect - connection is being destroyed.
                //But download still can be in progress after remote mount.
                //If Remote Mount connection is no longer valid - invalid connection should be removed from download              
                try
                {
                    if (remoteMountItem.Connections.Count == 0 || remoteMountItem.Connections.Any(x => x == null) || remoteMountItem.Connections.Any(x => x.MountedImage == null))
                    {
                        using (_remoteMountItemCollection.LockForWrite())
                        {
                            _remoteMountItemCollection.Remove(remoteMountItem);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, $"Failed to check remote mount connections status. Removing it from the collection.");
                    using (_remoteMountItemCollection.LockForWrite())
                    {
                        _remoteMountItemCollection.Remove(remoteMountItem);
                    }
                }

            }
        }
    }
}
