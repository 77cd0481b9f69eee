/*
 * Records the outcomes of the mount and checksum checks of an Exchange database as flags. Each Set
 * method ORs in the attempted bit; for a result, it also sets one outcome bit and clears the
 * opposite one.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The results of the checks of an Exchange database in a recovery point. The check jobs call
    /// the Set* methods by name.
    /// </summary>
    [DataContract(Name = "exchangeCheckResults", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeCheckResults
    {
        [DataMember(Name = "flags", Order = 1)]
        public EseUtilCheckFlags Flags { get; set; }

        public void SetExchangeMountCheckAttemptedState()
        {
            Flags |= EseUtilCheckFlags.MountabilityAttempted;
        }

        public void SetExchangeMountCheckPassedState()
        {
            // E.g. Flags 0x005 (attempted, failed) becomes (0x005|0x001|0x002) & ~0x004 = 0x003,
            // so a rerun check replaces the old outcome.
            Flags = (Flags | EseUtilCheckFlags.MountabilityAttempted | EseUtilCheckFlags.MountabilityPasses) & ~EseUtilCheckFlags.MountabilityFails;
        }

        public void SetExchangeMountCheckFailedState()
        {
            Flags = (Flags | EseUtilCheckFlags.MountabilityAttempted | EseUtilCheckFlags.MountabilityFails) & ~EseUtilCheckFlags.MountabilityPasses;
        }

        public void SetExchangeChecksumCheckAttemptedState()
        {
            // Touches only the checksum bits; mount bits set earlier stay as they are.
            Flags |= EseUtilCheckFlags.ChecksumAttempted;
        }

        public void SetExchangeChecksumCheckPassedState()
        {
            Flags = (Flags | EseUtilCheckFlags.ChecksumAttempted | EseUtilCheckFlags.ChecksumPasses) & ~EseUtilCheckFlags.ChecksumFails;
        }

        public void SetExchangeChecksumCheckFailedState()
        {
            // Passes and fails are never both set after this call. An outcome set without a prior
            // attempted call still marks the attempt.
            Flags = (Flags | EseUtilCheckFlags.ChecksumAttempted | EseUtilCheckFlags.ChecksumFails) & ~EseUtilCheckFlags.ChecksumPasses;
        }
    }
}
