/*
 * Amazon EC2 regions, serialized by member name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.EC2
{
    [DataContract(Name = "eC2Region", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum EC2Region
    {
        /// <summary>
        /// Members have no explicit values, so they are numbered from 0 upward in declaration
        /// order. Inserting a member shifts the numbers of all that follow, though the serialized
        /// names stay the same.
        /// </summary>
        [EnumMember]
        UsEast1,
        [EnumMember]
        UsEast2,
        [EnumMember]
        UsWest1,
        [EnumMember]
        UsWest2,
        [EnumMember]
        CaCentral1,
        [EnumMember]
        SaEast1,
        [EnumMember]
        EuWest1,
        [EnumMember]
        EuWest2,
        [EnumMember]
        EuWest3,
        [EnumMember]
        EuCentral1,
        [EnumMember]
        EuNorth1,
        [EnumMember]
        ApSouth1,
        [EnumMember]
        ApNortheast1,
        [EnumMember]
        ApNortheast2,
        [EnumMember]
        ApSoutheast1,
        [EnumMember]
        ApSoutheast2
    }
}
