using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

namespace GarneNor.LicensePortal.Security
{
    /// <summary>
    /// A pool of a licence key: how many machines of its type the key licenses.
    /// </summary>
    public class LicensePool
    {
        public PoolTypeDefinition PoolType { get; set; }

        public bool IsEnabled { get; set; }

        public int Quantity { get; set; }
    }
}
