using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// The check of one driver package (archive) to inject into a boot CD, with the check of each
    /// driver description in it.
    /// </summary>
    [DataContract(Name = "driverPackageValidationResult", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriverPackageValidationResult
    {
        public DriverPackageValidationResult()
        {
            DriverDescriptionValidationResults = new Collection<DriverDescriptionValidationResult>();
        }

        [DataMember(Name = "driverPackagePath")]
        public string DriverPackagePath { get; set; }

        [DataMember(Name = "errorType")]
        public DriverPackageValidationErrorType ErrorType { get; set; }

        [DataMember(Name = "errorDescription")]
        public string ErrorDescription { get; set; }

        [DataMember(Name = "driverDescriptionValidationResults")]
        public Collection<DriverDescriptionValidationResult> DriverDescriptionValidationResults { get; set; }
    }
}
