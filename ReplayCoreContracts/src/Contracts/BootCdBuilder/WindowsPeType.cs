using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BootCdBuilder
{
    /// <summary>
    /// The Windows PE that a boot CD is built on.
    /// </summary>
    [DataContract(Name = "windowsPeType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum WindowsPeType
    {
        /// <summary>Windows PE of Windows 10, 64 bit.</summary>
        [EnumMember]
        Win10x64 = 0,
    }
}
