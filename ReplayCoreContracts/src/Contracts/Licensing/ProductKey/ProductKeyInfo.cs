/*
 * Holds the terms read from a product key once it has been validated. The constructor sets every
 * value and the setters are private, so those terms stay fixed. IsCapacityLicense is the
 * exception: it is not a constructor argument and has a public setter, so it stays false until a
 * caller sets it after construction.
 */
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.Security;

namespace Replay.Core.Contracts.Licensing.ProductKey
{
    /// <summary>
    /// What a validated product key grants: its id, whether it adds to another licence, the
    /// machines of each pool, the product, and the key's own terms.
    /// </summary>
    public class ProductKeyInfo
    {
        public ProductKeyInfo(long keyId,
                              bool isAdditionalLicense,
                              short enterpriseQuantity,
                              short standardQuantity,
                              short essentialsQuantity,
                              ProductType productType,
                              bool isEnterpriseEnabled,
                              bool isStandardEnabled,
                              bool isEssentialsEnabled,
                              LicenseKey licenseKey)
        {
            KeyId = keyId;
            IsAdditionalLicense = isAdditionalLicense;
            EnterpriseQuantity = enterpriseQuantity;
            StandardQuantity = standardQuantity;
            EssentialsQuantity = essentialsQuantity;
            ProductType = productType;
            IsEnterpriseEnabled = isEnterpriseEnabled;
            IsStandardEnabled = isStandardEnabled;
            IsEssentialsEnabled = isEssentialsEnabled;
            LicenseKey = licenseKey;
        }

        public long KeyId { get; private set; }

        public bool IsAdditionalLicense { get; private set; }

        /// <summary>
        /// The machine counts of the three pools are shorts, so each is at most 32767.
        /// </summary>
        public short EnterpriseQuantity { get; private set; }

        public short StandardQuantity { get; private set; }

        public short EssentialsQuantity { get; private set; }

        public ProductType ProductType { get; private set; }

        public bool IsEnterpriseEnabled { get; private set; }

        public bool IsStandardEnabled { get; private set; }

        public bool IsEssentialsEnabled { get; private set; }

        public LicenseKey LicenseKey { get; private set; }

        /// <summary>
        /// Derived from LicenseKey on every read; a key built with a null LicenseKey reports false
        /// instead of throwing.
        /// </summary>
        public bool IsPhoneHomeKey
        {
            get { return LicenseKey != null && LicenseKey.IsPhoneHomeKey; }
        }

        /// <summary>
        /// Not in the constructor, so it must be set separately after the object is built.
        /// </summary>
        public bool IsCapacityLicense { get; set; }
    }
}
