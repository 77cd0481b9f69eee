/*
 * Names each appliance model as a data contract enum; no member has an explicit number, so each
 * takes its declaration position, from UnlicensedAppliance at 0 to PlayerSQA at 21.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The appliance model the Core runs on, as the Core's features and licensing see it.
    /// </summary>
    [DataContract(Name = "applianceModelType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ApplianceModelType
    {
        /// <summary>
        /// Position 0, so this is also the value of any unset field of this type.
        /// </summary>
        [EnumMember]
        UnlicensedAppliance,

        [EnumMember]
        V2,

        [EnumMember]
        V2i,

        [EnumMember]
        V2ie,

        [EnumMember]
        Vx,

        [EnumMember]
        Vxi,

        [EnumMember]
        Vxie,

        [EnumMember]
        DL,

        [EnumMember]
        DL2000,

        [EnumMember]
        DL4000,

        [EnumMember]
        VX2000,

        [EnumMember]
        VX4000,

        [EnumMember]
        VX6000,

        [EnumMember]
        R,

        [EnumMember]
        DR,

        [EnumMember]
        T,

        [EnumMember]
        Lp,

        [EnumMember]
        Ep,

        /// <summary>
        /// From here the numbers part from ModelType, where UGX is 23 rather than 18, so convert
        /// between the two enums by name.
        /// </summary>
        [EnumMember]
        UGX,

        [EnumMember]
        G9X,

        [EnumMember]
        Cloud,

        [EnumMember]
        PlayerSQA
    }
}
