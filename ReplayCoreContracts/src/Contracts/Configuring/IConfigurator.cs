/*
 * Reads and writes one configuration of type TConfig. Get returns it, Set and AdjustAndSet store a
 * whole new value, and the Change forms apply an action to it. Delete removes it, and the Changed
 * event gives subscribers a ConfigEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using WCFClientBase;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.Configuring
{
    public interface IConfigurator<TConfig>
    {
        event EventHandler<ConfigEventArgs<TConfig>> Changed;
        /// <summary>
        /// throwValidateException defaults to true, so by default a change that fails validation
        /// throws instead of passing quietly.
        /// </summary>
        void Change(Action<TConfig> changeAction, bool throwValidateException = true);
        /// <summary>
        /// isChangeNeeded is a predicate on the configuration that lets the caller say when the
        /// action is to run.
        /// </summary>
        void Change(Action<TConfig> changeAction, Func<TConfig, bool> isChangeNeeded, bool throwValidateException = true);
        void Set(TConfig newConfig);
        void AdjustAndSet(TConfig newConfig);
        TConfig Get();
        void Delete();
    }
}
