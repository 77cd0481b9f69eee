/*
 * A repository exception that can name the repository. Only the message-and-name constructor sets
 * the name, which travels through serialization under the key RepositoryName.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The configuration of a repository does not match what is found on its storage.
    /// </summary>
    [Serializable]
    public class RepositoryConfigurationException : RepositoryException
    {
        public RepositoryConfigurationException()
        {
        }

        public RepositoryConfigurationException(string message)
            : base(message)
        {
        }

        public RepositoryConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Takes no inner exception; the other constructors leave RepositoryName null.
        /// </summary>
        public RepositoryConfigurationException(string message, string repositoryName)
            : base(message)
        {
            RepositoryName = repositoryName;
        }

        protected RepositoryConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the key written by GetObjectData. SerializationInfo throws if the key is
            // missing, so both places must change together.
            RepositoryName = info.GetString("RepositoryName");
        }

        public string RepositoryName { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base fields are saved first, then the name.
            base.GetObjectData(info, context);
            info.AddValue("RepositoryName", RepositoryName);
        }
    }
}
