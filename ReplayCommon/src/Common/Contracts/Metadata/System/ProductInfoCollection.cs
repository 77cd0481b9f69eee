/*
 * A list of the products installed on a machine.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The products installed on a machine.
    /// </summary>
    [CollectionDataContract(Name = "productInfos", ItemName = "productInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProductInfoCollection : List<ProductInfo>
    {
        public ProductInfoCollection()
        {
        }

        /// <summary>
        /// A null sequence becomes an empty list instead of making the base constructor throw.
        /// </summary>
        public ProductInfoCollection(IEnumerable<ProductInfo> products)
            : base(products ?? new ProductInfo[0])
        {
        }
    }
}
