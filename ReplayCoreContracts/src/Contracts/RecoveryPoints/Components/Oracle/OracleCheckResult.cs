using System.Runtime.Serialization;

namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    /// <summary>
    /// The result of the last integrity check of an Oracle database.
    /// </summary>
    [DataContract(Name = "oracleCheckResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleCheckResult
    {
        [DataMember(Name = "flags", Order = 1)]
        public OracleCheckFlags Flags { get; set; }

        [DataMember(Name = "lastError", Order = 2)]
        public WCFClientBase.ServerError LastError { get; set; }

        /// <summary>
        /// The result of dbv for each data file of the database.
        /// </summary>
        [DataMember(Name = "integrityCheckResults", Order = 3)]
        public System.Collections.Generic.Dictionary<Replay.Common.Contracts.Metadata.Oracle.OracleDataFile, Replay.Core.Contracts.Oracle.IntegrityCheck.OracleDataIntegrityCheckResult> IntegrityCheckResults { get; set; }

        public void SetIntegrityCheckPassedState()
        {
            Flags = OracleCheckFlags.AllDataFilesSuccessfullyChecked;
        }

        public void SetIntegrityCheckFailedState()
        {
            Flags = OracleCheckFlags.Failed;
        }
    }
}
