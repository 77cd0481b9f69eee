/*
 * Version and database number of one Exchange or SQL Server on an agent, used by
 * AgentExtendedMetadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    [DataContract(Name = "extendedServerMetadata", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public class ExtendedServerMetadata
    {
        /// <summary>
        /// Version is a System.Version object and may be null. The wire names are the lowercase
        /// version and databaseNumber set here.
        /// </summary>
        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "databaseNumber")]
        public int DatabaseNumber { get; set; }
    }
}
