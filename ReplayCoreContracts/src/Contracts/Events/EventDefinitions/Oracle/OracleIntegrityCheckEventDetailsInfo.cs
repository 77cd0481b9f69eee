/*
 * Holds the details shared by the Oracle integrity check events, which is only a recovery point
 * name. The name is set through the constructor or the serialized property. The parameterless
 * constructor leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class OracleIntegrityCheckEventDetailsInfo : EventDetailsInfo
    {
        public OracleIntegrityCheckEventDetailsInfo()
        {
        }

        public OracleIntegrityCheckEventDetailsInfo(string recoveryPointName)
        {
            RecoveryPointName = recoveryPointName;
        }

        [DataMember]
        public string RecoveryPointName { get; set; }
    }
}
