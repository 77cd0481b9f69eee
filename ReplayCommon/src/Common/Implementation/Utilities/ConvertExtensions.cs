using System;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Keys that tell requests apart (a transfer job request is known by its key).
    /// </summary>
    public static class ConvertExtensions
    {
        /// <summary>
        /// A new key, unique for every call: a Guid written as 32 hexadecimal digits.
        /// </summary>
        public static string GenerateKey()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
