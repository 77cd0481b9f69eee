using System.Collections.Generic;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

namespace GarneNor.LicensePortal.Security
{
    /// <summary>
    /// The terms of a licence key: its id, product and licence type, its pools of machines and
    /// when it expires.
    /// </summary>
    public class LicenseKey
    {
        public long KeyID { get; set; }

        public bool IsPhoneHomeKey { get; set; }

        public LicenseTypeEnum LicenseType { get; set; }

        public ProductType ProductType { get; set; }

        public LicenseExpirationInfo ExpirationInfo { get; set; }

        public IList<LicensePool> LicensePools { get; set; }
    }
}
