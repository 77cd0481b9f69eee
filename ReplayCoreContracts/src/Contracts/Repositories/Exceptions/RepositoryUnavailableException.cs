/*
 * A repository exception carrying a RepositoryStatus and, from one constructor, a repository name.
 * Two constructors build the message from a name or a template through ComposeMessage, and
 * GetObjectData with the protected constructor keeps both values across serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Repositories.Exceptions
{
    /// <summary>
    /// The repository is not in a state that allows the operation (for example not mounted).
    /// </summary>
    [Serializable]
    public class RepositoryUnavailableException : RepositoryException
    {
        public RepositoryUnavailableException()
        {
        }

        public RepositoryUnavailableException(string message)
            : base(message)
        {
        }

        public RepositoryUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The first argument is either the repository's name or a message whose {0} takes the status.
        /// </summary>
        public RepositoryUnavailableException(string repositoryNameOrMessage, RepositoryStatus status)
            : base(ComposeMessage(repositoryNameOrMessage, status))
        {
            // RepositoryName stays null here; only the four-argument constructor sets it.
            Status = status;
        }

        public RepositoryUnavailableException(string repositoryNameOrMessage, RepositoryStatus status, Exception innerException)
            : base(ComposeMessage(repositoryNameOrMessage, status), innerException)
        {
            Status = status;
        }

        public RepositoryUnavailableException(string message, string repositoryName, RepositoryStatus status, Exception innerException)
            : base(message, innerException)
        {
            RepositoryName = repositoryName;
            Status = status;
        }

        protected RepositoryUnavailableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Status is stored as an int and cast back, matching GetObjectData; the keys must
            // agree or deserialization throws.
            Status = (RepositoryStatus)info.GetInt32("Status");
            RepositoryName = info.GetString("RepositoryName");
        }

        public RepositoryStatus Status { get; private set; }

        /// <summary>
        /// Gets the name of the repository, when the message does not carry it.
        /// </summary>
        public string RepositoryName { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Status", (int)Status);
            info.AddValue("RepositoryName", RepositoryName);
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists.
        /// </summary>
        private static string ComposeMessage(string repositoryNameOrMessage, RepositoryStatus status)
        {
            // A text containing {0} is treated as a template and given the status. The template
            // must use no other index, or string.Format throws FormatException.
            if (repositoryNameOrMessage != null && repositoryNameOrMessage.Contains("{0}"))
            {
                return string.Format(CultureInfo.CurrentCulture, repositoryNameOrMessage, status);
            }

            // Otherwise the text is the name: Repo1 gives "Repository 'Repo1' is unavailable; its
            // status is", followed by the status name and a period.
            return string.Format(CultureInfo.CurrentCulture, "Repository '{0}' is unavailable; its status is {1}.", repositoryNameOrMessage, status);
        }
    }
}
