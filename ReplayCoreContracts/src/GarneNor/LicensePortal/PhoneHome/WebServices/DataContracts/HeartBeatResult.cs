/*
 * Empty reply of Heartbeat and HeartbeatV7 in IPhoneHome. It has no data members, so there is
 * nothing in it for the Core to read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "HeartBeatResult", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class HeartBeatResult
    {

    }
}
