/*
 * Holds a list of data files to check, serialized under the collection and item element names
 * given here.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [CollectionDataContract(Name = "oracleDataFilesToCheck", ItemName = "oracleDataFileToCheck", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleDataFileToCheckCollection : List<OracleDataFileToCheck>
    {
    }
}
