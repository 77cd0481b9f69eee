using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// The check of one driver description (.inf file) of a package.
    /// </summary>
    [DataContract(Name = "driverDescriptionValidationResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriverDescriptionValidationResult
    {
        [DataMember(Name = "infDriverDescriptionPath")]
        public string InfDriverDescriptionPath { get; set; }

        [DataMember(Name = "errorType")]
        public DriverDescriptionValidationErrorType ErrorType { get; set; }

        [DataMember(Name = "errorDescription")]
        public string ErrorDescription { get; set; }
    }
}
