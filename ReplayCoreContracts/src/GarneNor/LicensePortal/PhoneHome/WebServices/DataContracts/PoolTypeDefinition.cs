namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    /// <summary>
    /// The kind of machines that a pool of a licence key licenses.
    /// </summary>
    public enum PoolTypeDefinition
    {
        Enterprise,

        Standard,

        Essentials
    }
}
