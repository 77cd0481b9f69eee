using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Configuring
{
    public class ConfigEventArgs<TConfig> : EventArgs
    {
        public ConfigEventArgs() { }

        public ConfigEventArgs(TConfig oldConfig, TConfig newConfig) { OldConfig = oldConfig; NewConfig = newConfig; }

        public TConfig OldConfig { get; set; }

        public TConfig NewConfig { get; set; }
    }
}
