using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

namespace Replay.Core.Contracts.Licensing.ProductKey
{
    /// <summary>
    /// Checks a product key offline, by its signature, and reads its terms.
    /// </summary>
    public interface IProductKeyValidator
    {
        /// <summary>
        /// Returns the terms of the key; throws an InvalidProductKeyException when the key is refused.
        /// </summary>
        ProductKeyInfo ValidateProductKey(string productKey, ProductType? previousProductType);
    }
}
