/*
 * Outcome of a job in CoreJobExecutionResult.State. Because Succeeded is 0, a result whose State
 * is never set reads as succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "stateEnum", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public enum StateEnum
    {
        [EnumMember]
        Succeeded = 0,

        [EnumMember]
        Failed = 1
    }
}
