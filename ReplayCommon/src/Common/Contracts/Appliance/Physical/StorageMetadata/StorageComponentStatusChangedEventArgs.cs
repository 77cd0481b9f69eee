/*
 * Carries a message and the new display status to handlers of StorageComponentStatusChanged; it is
 * not a data contract.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    public class StorageComponentStatusChangedEventArgs : EventArgs
    {
        public string Message { get; set; }

        public StorageComponentDisplayStatus NewComponentDisplayStatus { get; set; }
    }
}
