using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// How the appliance is set up the first time: standard, or high capacity (a repository volume is there already).
    /// </summary>
    [DataContract(Name = "ftbuMode", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum FtbuMode
    {
        [EnumMember]
        Undefined = 0,

        /// <summary>
        /// The same as <see cref="Undefined"/>: no mode chosen yet.
        /// </summary>
        NotSet = Undefined,

        [EnumMember]
        Standard = 1,

        [EnumMember]
        HighCapacity = 2
    }
}
