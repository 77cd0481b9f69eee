using System;

namespace Cloud.DRaaS.Common.Contracts.Transfer
{
    /// <summary>
    /// Fixed values shared by the Core and the cloud transfer service.
    /// </summary>
    public static class TransferServiceConstants
    {
        /// <summary>
        /// The id under which the Core keeps the repository that stands for the vendor cloud.
        /// </summary>
        public static readonly Guid CloudRepositoryId = new Guid("c10dc10d-0000-4000-8000-000000000001");
    }
}
