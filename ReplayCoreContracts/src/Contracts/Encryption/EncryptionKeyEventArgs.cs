/*
 * Event data naming, by KeyId, the key an encryption key event concerns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Encryption
{
    public class EncryptionKeyEventArgs : EventArgs
    {
        public string KeyId { get; set; }
    }
}
