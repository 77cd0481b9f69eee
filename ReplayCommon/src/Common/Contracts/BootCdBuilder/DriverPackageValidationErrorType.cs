using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// Why a driver package (an archive of drivers) can't be injected into a boot CD.
    /// </summary>
    [DataContract(Name = "driverPackageValidationErrorType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum DriverPackageValidationErrorType
    {
        [EnumMember]
        None,

        [EnumMember]
        BrokenDriverPackage,

        [EnumMember]
        InvalidDriverPackage,

        [EnumMember]
        InvalidDriverDescriptionFile
    }
}
