namespace Replay.Core.Implementation.Licensing
{
    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Licensing.ProductKey;

    /// <summary>
    /// The key context.
    /// </summary>
    public class KeyInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyInfo"/> class.
        /// </summary>
        public KeyInfo()
        {
            // A new instance starts as not specified and valid. Its ProductKeyInfo is non-null
            // with ProductType.Undefined until a caller assigns another value.
            this.KeySpecifiedAndValid = false;
            this.ProductKeyInfo = new ProductKeyInfo(0, false, 0, 0, 0, ProductType.Undefined, true, true, true, null);
        }

        /// <summary>
        /// Gets or sets a value indicating whether key specified and valid.
        /// </summary>
        public bool KeySpecifiedAndValid { get; set; }

        /// <summary>
        /// Gets or sets the key validation status.
        /// </summary>
        public string KeyValidationStatus { get; set; }

        /// <summary>
        /// Gets or sets the product key info.
        /// </summary>
        public ProductKeyInfo ProductKeyInfo { get; set; }
    }
}
