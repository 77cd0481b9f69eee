/*
 * A repository exception that may also carry the repository name and the unreachable path. Only
 * the four-argument constructor sets both values, and GetObjectData with the protected constructor
 * keeps them across serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The network share that holds a repository cannot be reached.
    /// </summary>
    [Serializable]
    public class NetworkRepositoryUnreachableException : RepositoryException
    {
        public NetworkRepositoryUnreachableException()
        {
        }

        public NetworkRepositoryUnreachableException(string message)
            : base(message)
        {
        }

        public NetworkRepositoryUnreachableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The only constructor that fills RepositoryName and Path; the others leave both null.
        /// </summary>
        public NetworkRepositoryUnreachableException(string message, string repositoryName, string path, Exception innerException)
            : base(message, innerException)
        {
            RepositoryName = repositoryName;
            Path = path;
        }

        protected NetworkRepositoryUnreachableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The keys must match those written in GetObjectData, because SerializationInfo throws
            // when a key is missing.
            RepositoryName = info.GetString("RepositoryName");
            Path = info.GetString("Path");
        }

        /// <summary>
        /// The repository whose share could not be reached.
        /// </summary>
        public string RepositoryName { get; private set; }

        /// <summary>
        /// The network path that could not be reached.
        /// </summary>
        public string Path { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call comes first, so the message, inner exception and stack data are saved
            // alongside the two extra values.
            base.GetObjectData(info, context);
            info.AddValue("RepositoryName", RepositoryName);
            info.AddValue("Path", Path);
        }
    }
}
