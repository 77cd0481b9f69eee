/*
 * Bit flags for the outcome of an Oracle integrity check, serialized under a fixed contract name
 * and namespace.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    [Flags]
    [DataContract(Name = "oracleCheckFlags", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleCheckFlags
    {
        [EnumMember]
        None = 0,

        /// <summary>
        /// The setter methods of OracleCheckResult assign this or Failed alone, which clears any
        /// other bits.
        /// </summary>
        [EnumMember]
        AllDataFilesSuccessfullyChecked = 1,

        [EnumMember]
        ErrorEncountered = 2,

        [EnumMember]
        Failed = 4
    }
}
