using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// Why a driver description (.inf file) of a package was refused.
    /// </summary>
    [DataContract(Name = "driverDescriptionValidationErrorType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum DriverDescriptionValidationErrorType
    {
        [EnumMember]
        None,

        [EnumMember]
        ParsingException,

        [EnumMember]
        BrokenStructure,

        [EnumMember]
        DriverPackageValidationException
    }
}
