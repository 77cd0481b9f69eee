using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Configuring
{
    public class ConfigEventArgs<TConfig> : EventArgs
    {
        public ConfigEventArgs() { }

        public ConfigEventArgs(TConfig config) { Config = config; }

        public TConfig Config { get; set; }
    }
}
