/*
 * Holds cloud replication constants: the data contract XML namespace for transfer types, and the
 * source and target record sizes.
 */
namespace Replay.Core.Implementation.Replication.Cloud
{
    public static class Constants
    {
        public const string CloudTransferNamespace = "http://schemas.datacontract.org/2004/07/Cloud.DRaaS.Common.Contracts.Transfer";

        /// <summary>
        /// 8 &lt;&lt; 10 is 8192, and TargetRecordSize, 32 &lt;&lt; 10, is 32768, four times as
        /// large.
        /// </summary>
        public const uint SourceRecordSize = 8 << 10;

        public const uint TargetRecordSize = 32 << 10;
    }
}
