/*
 * Names appliance models as a data contract enum with 31 members and no explicit numbers, so each
 * value is its declaration position, and UnlicensedAppliance at 0 is the default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance
{
    [DataContract(Name = "modelType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ModelType
    {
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
        /// Up to Ep (17) the names and numbers match ApplianceModelType; from E500 at 18 they
        /// differ, and G9X (22) and UGX (23) come in the other order, so map between the enums by
        /// name.
        /// </summary>
        [EnumMember]
        E500,

        [EnumMember]
        E600,

        [EnumMember]
        EX50,

        [EnumMember]
        X304,

        [EnumMember]
        G9X,

        [EnumMember]
        UGX,

        [EnumMember]
        Cloud,

        [EnumMember]
        PlayerSQA,

        [EnumMember]
        Brimstone,

        [EnumMember]
        Copperhead,

        [EnumMember]
        Javelin,

        [EnumMember]
        KingCobra,

        [EnumMember]
        BoomSlang
    }
}
