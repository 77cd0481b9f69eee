/*
 * Receives one volume image replication session. Initialize finds the agent and its repository,
 * stops if an O3E repository already holds a snapshot with the same agent, replay id and number,
 * then creates a builder and writes the request's optional metadata into it. While data arrives,
 * GetVolumeImageTransferredBlocks can return the bitmap of blocks already written, and Tickle
 * keeps LastActivity current. Complete(true) runs the builder's commit on a background task,
 * Complete(false) cancels a running commit, and Timeout ends the session without committing.
 * Complete and Timeout both dispose the session, which waits for any commit and then releases the
 * builder and the cancellation source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Core.Contracts.O3E.Phantom;
using System.IO;
using System.Runtime.CompilerServices;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.UniqueCollections;

[assembly: InternalsVisibleTo("Core.Implementation.Tests")]
namespace Replay.Core.Implementation.Replication.VolumeImage
{
  public abstract class VolumeImageReplicationSessionBase : IVolumeImageReplicationSessionBase
  {
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

    private readonly IEncryptionKeyService _encryptionKeyService;
    private readonly ReplicationMode _replicationMode;

    /// <summary>
    /// Shared between the commit task and the abort path: Complete(false) cancels it to stop a
    /// running Builder.Commit, and CompleteInternal checks it to tell a cancelled commit from a
    /// failed one.
    /// </summary>
    private readonly CancellationTokenSource _committingVolumeImageCts = new CancellationTokenSource();
    /// <summary>
    /// Set only by Complete(true) and never cleared, so it drives IsCompleting and blocks a second
    /// commit.
    /// </summary>
    private Task<IVolumeImage> _committingVolumeImageTask;
    private bool _disposed;

    protected VolumeImageReplicationSessionBase(IAgentsProvider agentsProvider, IEncryptionKeyService encryptionKeyService, IRepositoriesProvider repositoriesProvider, IVolumeImageBuilderFactory volumeImageBuilderFactory, Guid id, ReplicationMode replicationMode, StartVolumeImageReplicationSessionRequest request)
    {
      AgentsProvider = agentsProvider;
      _encryptionKeyService = encryptionKeyService;
      RepositoriesProvider = repositoriesProvider;
      Id = id;
      Request = request;
      _replicationMode = replicationMode;
      VolumeImageBuilderFactory = volumeImageBuilderFactory;

      // LastActivity starts at construction time, before any data arrives.
      Tickle();
    }

    public Guid Id { get; private set; }
    public StartVolumeImageReplicationSessionRequest Request { get; private set; }
    public DateTime LastActivity { get; private set; }

    public bool IsCompleting
    {
      // Turns true as soon as a commit task starts and stays true after that task finishes or
      // fails.
      get { return _committingVolumeImageTask != null; }
    }

    protected IVolumeImageBuilderBase Builder { get; private set; }
    protected IVolumeImageBuilderFactory VolumeImageBuilderFactory { get; private set; }
    protected IAgentsProvider AgentsProvider { get; private set; }

    protected IRepositoriesProvider RepositoriesProvider { get; private set; }

    public void Dispose()
    {
      Dispose(true);

      GC.SuppressFinalize(this);
    }

    public virtual void Initialize()
    {
      var agent = AgentsProvider.AllKnownAgents[Request.AgentId];

      _logger.Debug("Initializing volume image replication session '{0}' for the remote master agent '{1}' ({2}) for volume image '{3}'.", Id, agent.DisplayName, agent.Id, Request.Header.DisplayName);

      var parameters = new VolumeImageBuilderParameters
      {
        AgentId = Request.AgentId,
        EnableCompression = Request.IsCompressed,
        EnableDedupe = Request.IsDeduplicated,
        ImageSize =  Request.ImageSize,
        TotalCapacity = Request.TotalCapacity,
        Header = Request.Header,
        ReplicationMode = _replicationMode,
        AgentDisplayName = agent.DisplayName,
      };

      // The key is imported before the builder is created, and only its id goes into the
      // parameters; with no key the id keeps its default.
      if (Request.EncryptionKey != null)
      {
        _encryptionKeyService.ImportKey(Request.EncryptionKey, true);

        parameters.EncryptionKeyId = Request.EncryptionKey.Id;
      }

      // The target repository comes from the agent's protection storage configuration, not from
      // the request, and is checked before any builder is created, so a conflicting snapshot stops
      // the session without allocating a builder.
      var config = agent.Configuration.OfProtection.Get().StorageConfiguration;
      var repository = RepositoriesProvider.AllRepositories[config.RepositoryId];
      CheckForLeftOverSnapshots(repository);
      parameters.Repository = repository;

      parameters.Header = Request.Header;
      // Goes through the virtual CreateVolumeImageBuilder so a subclass can supply another builder
      // kind; the default is a raw builder in the staging area.
      Builder = CreateVolumeImageBuilder(parameters);

      // Each optional metadata item is written under its own fixed key only when present; a null
      // item writes nothing.
      if (Request.VolumePhysicalDisks != null)
      {
        Builder.WriteCustomMetadata("disks", Request.VolumePhysicalDisks);
      }

      if (Request.EsxVolumeSnapshotMetadata != null)
      {
        Builder.WriteCustomMetadata("EsxVolumeSnapshotMetadata", Request.EsxVolumeSnapshotMetadata);
      }

      if (Request.HyperVVolumeSnapshotMetadata != null)
      {
        Builder.WriteCustomMetadata("HyperVVolumeSnapshotMetadata", Request.HyperVVolumeSnapshotMetadata);
      }

      if (Request.ShadowCopyFiles != null)
      {
        Builder.WriteCustomMetadata("shadowCopyFiles", Request.ShadowCopyFiles);
      }

      _logger.Debug("Initialization of volume image replication session '{0}' succeeded.", Id);
    }

    /// <summary>
    /// Ends the session without committing; a commit already running is waited for by Dispose, not
    /// cancelled.
    /// </summary>
    public void Timeout()
    {
      var agent = AgentsProvider.AllKnownAgents[Request.AgentId];

      _logger.Debug(
        "Volume image replication session '{0}' for agent '{1}' ({2}), volume '{3}', GUID '{4}', number '{5}' has timed out.",
        Id,
        agent.DisplayName,
        agent.Id,
        Request.Header.DisplayName,
        Request.Header.ReplayInfo.Id,
        Request.Header.ReplayInfo.Number);

      EndSession();
    }

    /// <summary>
    /// EndSession in the finally block disposes the session whether the commit succeeds, is
    /// cancelled or throws; the result is null on abort or on a cancelled commit.
    /// </summary>
    public IVolumeImage Complete(bool commit)
    {
      try
      {
        return CompleteInternal(commit);
      }
      finally
      {
        EndSession();
      }
    }

    public void GetVolumeImageTransferredBlocks(Stream blocks)
    {
      _logger.Trace(
        "Get volume image transferred blocks process in volume image replication session '{0}' has started",
        Id
      );

      Tickle();

      // Only builders with the O3E extended interface track written blocks; for any other builder
      // nothing is written to blocks.
      var o3EExtended = Builder as IVolumeImageRawBuilderO3EExtended;

      if (o3EExtended != null)
      {
        var blocksTransferred = o3EExtended.WrittenBlocks;

        // The bitmap is serialized into memory first so its size can be logged; Save leaves the
        // position at the end, so without the Seek back to the start CopyTo would copy nothing.
        using (var stream = new MemoryStream())
        {
          blocksTransferred.Save(stream);
          _logger.Debug("Going to send '{0}' bytes of transferred blocks to master", stream.Length );
          stream.Seek(0, SeekOrigin.Begin );
          stream.CopyTo(blocks);
          blocks.Flush();
        }
      }
      else
      {
        _logger.Warn("Transfer is going not to O3E repository so no bitmap will be returned");
      }

      Tickle();

      _logger.Trace(
        "Get volume image transferred blocks process in volume image replication session '{0}' has finished",
        Id
      );
    }

    [SuppressMessage(
      "Microsoft.Design",
      "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "Absolutely correct")]
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // _disposed is set before any release work, so a later call does nothing, even if the
        // first one threw partway.
        if (!_disposed)
        {
          // ReSharper disable once UseNullPropagation

          _disposed = true;
          try
          {
            if (_committingVolumeImageTask != null)
            {
              try
              {
                // Any commit not yet completed is waited for before the builder is disposed. Any
                // fault it ends with is logged.
                if (!_committingVolumeImageTask.IsCompleted)
                {
                  _committingVolumeImageTask.Wait();
                }
              }
              catch (Exception ex)
              {
                _logger.ErrorException(ex, "Waiting volume image commit failed on dispose");
              }
            }

            // Builder is still null if Initialize never ran or failed before creating it.
            if (Builder != null)
            {
              Builder.Dispose();
              Builder = null;
            }

            // The cancellation source is disposed last, after the commit task that reads its token
            // has finished.
            _committingVolumeImageCts.Dispose();
          }
          catch (Exception ex)
          {
            _logger.ErrorException(ex, "We got an exception in Dispose!");
          }
        }
      }
    }

    protected void Tickle()
    {
      LastActivity = DateTime.UtcNow;
    }

    protected virtual IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters volumeImageBuilderParameters)
    {
      return VolumeImageBuilderFactory.CreateRawVolumeImageBuilderInStagingArea(volumeImageBuilderParameters);
    }

    [SuppressMessage(
      "Microsoft.Design",
      "CA1031:DoNotCatchGeneralExceptionTypes",
      Justification = "It should not throw in that case")]
    private IVolumeImage CompleteInternal(bool commit)
    {
      var agent = AgentsProvider.AllKnownAgents[Request.AgentId];

      IVolumeImage volumeImage = null;

      Tickle();

      TimeSpan timeout;

      if (commit)
      {
        _logger.Debug(
          "Volume image replication session '{0}' for agent '{1}' ({2}), volume '{3}', GUID '{4}', number '{5}' has completed.",
          Id,
          agent.DisplayName,
          agent.Id,
          Request.Header.DisplayName,
          Request.Header.ReplayInfo.Id,
          Request.Header.ReplayInfo.Number);

        if (_committingVolumeImageTask != null)
        {
          throw new InvalidOperationException("Commit task has been already started. Complete(true) method should not be called more than once");
        }

        // Each wait slice is the session timeout capped at 60 seconds. A 5-minute timeout waits in
        // 60-second slices and a 20-second timeout in 20-second slices. Tickle runs before every
        // slice, so LastActivity keeps advancing while the commit runs.
        timeout = Request.SessionTimeout > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : Request.SessionTimeout;

        // The commit runs on its own task so this thread can keep refreshing LastActivity, and it
        // receives the shared token so Complete(false) can cancel it.
        _committingVolumeImageTask = Task<IVolumeImage>.Factory.StartNew(() => Builder.Commit(_committingVolumeImageCts.Token));

        for (; ; )
        {
          Tickle();

          try
          {
            // A finished commit is marked complete on the builder before the loop ends; a false
            // return only logs and waits another slice, with no overall limit.
            if (_committingVolumeImageTask.Wait(timeout))
            {
              volumeImage = _committingVolumeImageTask.Result;

              Builder.MarkComplete(volumeImage);

              break;
            }

            _logger.Debug(
              "Still waiting replication session '{0}' to commit volume image '{1}",
              Id,
              Request.Header.DisplayName);
          }
          catch (Exception ex)
          {
            // A fault after cancellation was requested ends the loop with a null result. Any other
            // fault propagates, whether it comes from the commit or from MarkComplete; a fault
            // from the task arrives wrapped by Wait in an AggregateException.
            if (_committingVolumeImageCts.IsCancellationRequested)
            {
              _logger.DebugException(ex, "Volume image committing task has been cancelled");
              break;
            }
            else
            {
              throw;
            }
          }
        }
      }
      else
      {
        _logger.Debug(
          "Volume image replication session '{0}' for agent '{1}' ({2}), volume '{3}', GUID '{4}', number '{5}' is being terminated by the master core prematurely.",
          Id,
          agent.DisplayName,
          agent.Id,
          Request.Header.DisplayName,
          Request.Header.ReplayInfo.Id,
          Request.Header.ReplayInfo.Number);

        // Abort path: a commit not yet completed is cancelled and waited for. Exceptions from
        // that wait are expected and only logged.
        if (_committingVolumeImageTask != null && !_committingVolumeImageTask.IsCompleted)
        {
          _logger.Warn("Volume image committing task is running now. It will be cancelled");
          _committingVolumeImageCts.Cancel();

          try
          {
            _committingVolumeImageTask.Wait();
          }
          catch (Exception ex)
          {
            _logger.DebugException(ex, "Volume image committing task has been cancelled");
          }
        }
      }

      Tickle();

      return volumeImage;
    }

    /// <summary>
    /// Only O3E repositories are checked; for others this returns without effect. A registered
    /// snapshot with the same agent id, replay id and replay number fails the session. The
    /// localized message names the snapshot's display name, its timestamp converted from UTC to
    /// local time, and the repository name.
    /// </summary>
    private void CheckForLeftOverSnapshots(IRepository repository)
    {
      var r = repository as IO3ERepository;
      if (r != null)
      {
        var snapshot =
          r.VolumeSnapshotRegistry.FindSnapshotByAgentIdDriverIdEpoch(Request.AgentId,
            Request.Header.ReplayInfo.Id, Request.Header.ReplayInfo.Number);
        if (snapshot != null)
        {
          var header = ((IO3EVolumeSnapshotInternal) snapshot).ReadVolumeImageHeaderLight();

          var volSnapshotLocaltime = header.ReplayInfo.UtcTimestamp.UtcToLocal();

          throw new InvalidOperationException(
            SafeFormatter.Format(
              RepositoriesLocalization.Culture,
              RepositoriesLocalization.LeftoverSnapshotFound,
              header.DisplayName,
              volSnapshotLocaltime,
              repository.Name
            )
          );
        }
      }
    }

    /// <summary>
    /// Timeout and Complete both end the session by disposing it.
    /// </summary>
    private void EndSession()
    {
      Dispose();
    }
  }
}
