using System;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Core.Contracts.BootCdBuilder
{
    /// <summary>
    /// The processor platform of each kind of Windows PE a boot CD is built on.
    /// </summary>
    public static class WindowsPeTypeExtensions
    {
        public static PeFilePlatform ExtractPlatform(this WindowsPeType windowsPeType)
        {
            switch (windowsPeType)
            {
                case WindowsPeType.Win10x64:
                    return PeFilePlatform.Amd64;
                default:
                    throw new ArgumentOutOfRangeException("windowsPeType", windowsPeType, "Unknown Windows PE type.");
            }
        }
    }
}
