using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Configuring
{
    public interface IConfigurator<TConfig>
    {
        event EventHandler<ConfigEventArgs<TConfig>> Changed;
        void Change(Action<TConfig> changeAction, bool throwValidateException = true);
        void Change(Action<TConfig> changeAction, Func<TConfig, bool> isChangeNeeded, bool throwValidateException = true);
        void Set(TConfig newConfig);
        void AdjustAndSet(TConfig newConfig);
        TConfig Get();
        void Delete();
    }
}
