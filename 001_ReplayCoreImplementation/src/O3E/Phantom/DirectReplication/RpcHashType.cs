using System.CodeDom.Compiler;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    #region Generated RpcHashType
    /// <summary>
    /// Hash type
    /// </summary>
    [GeneratedCode("None", "1.0.0.0")]
    public static class RpcHashType
    {
        /// <summary>
        /// No hash
        /// </summary>
        public const int RpcHashNone = 0;
 
        /// <summary>
        /// No hash length
        /// </summary>
        public const int RpcHashNoneLength = 0;
 
        /// <summary>
        /// Adler32 hash
        /// </summary>
        public const int RpcHashAdler32 = 1;
 
        /// <summary>
        /// Adler32 hash length
        /// </summary>
        public const int RpcHashAdler32Length = 4;
 
        /// <summary>
        /// MD5 hash
        /// </summary>
        public const int RpcHashMd5 = 2;
 
        /// <summary>
        /// MD5 hash length
        /// </summary>
        public const int RpcHashMd5Length = 16;

        /// <summary>
        /// SHA-1 hash length
        /// </summary>
        public const int RpcHashSha1Length = 20;

        /// <summary>
        /// Maximum hash length
        /// </summary>
        public const int RpcHashMaxLength = 20;
    }
    #endregion
}
