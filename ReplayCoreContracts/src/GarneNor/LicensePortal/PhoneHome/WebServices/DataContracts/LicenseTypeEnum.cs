namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    /// <summary>
    /// Whether a licence key is one of its own or adds to another.
    /// </summary>
    public enum LicenseTypeEnum
    {
        Undefined,

        Additional
    }
}
