using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The machine type of a portable executable file (IMAGE_FILE_HEADER.Machine).
    /// </summary>
    [DataContract(Name = "peFilePlatform", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PeFilePlatform
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        I386 = 0x014c,
        x86 = I386,

        [EnumMember]
        IA64 = 0x0200,

        [EnumMember]
        Amd64 = 0x8664,
        x64 = Amd64
    }
}
