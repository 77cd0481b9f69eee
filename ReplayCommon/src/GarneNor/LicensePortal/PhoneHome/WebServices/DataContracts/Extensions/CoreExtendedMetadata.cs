using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    [DataContract(Name = "CoreExtendedMetadata", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public class CoreExtendedMetadata
    {

    }
}
