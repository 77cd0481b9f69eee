/*
 * Carries the ESX connection details and the location ids that FreeSpaceRetrieverEsxi uses to
 * reach a datastore.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System.Diagnostics.CodeAnalysis;

    #endregion

    public sealed class EsxServerFreeSpaceRetrievalInfo {
        #region << Properties >> ...

        /// <summary>
        /// Server, Port, UserName and Password are passed as they are to the vSphere service's
        /// GetEsxServer.
        /// </summary>
        public string Server { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ComputeResource", Justification = "ESX(i) naming")]
        public string ComputeResourceId { get; set; }
        public string DatacenterId { get; set; }
        public string ResourcePoolId { get; set; }

        #endregion
    }
}
