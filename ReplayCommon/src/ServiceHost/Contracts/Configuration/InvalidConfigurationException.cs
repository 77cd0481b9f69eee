using System;
using System.Runtime.Serialization;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// A configuration that a service refuses to take.
    /// </summary>
    [Serializable]
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException()
        {
        }

        public InvalidConfigurationException(string message)
            : base(message)
        {
        }

        public InvalidConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// A configuration refused because of the value named <paramref name="parameterName"/>.
        /// </summary>
        public InvalidConfigurationException(string message, string parameterName)
            : base(message)
        {
            ParameterName = parameterName;
        }

        /// <summary>
        /// The name of the refused value, when one was given.
        /// </summary>
        public string ParameterName { get; private set; }

        /// <summary>
        /// A configuration refused for the reason that <paramref name="innerException"/> gives (its message is this one's).
        /// </summary>
        public InvalidConfigurationException(Exception innerException)
            : base(innerException == null ? null : innerException.Message, innerException)
        {
        }

        protected InvalidConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ParameterName = info.GetString("ParameterName");
        }

        /// <summary>
        /// The setting whose value was refused (<see cref="ParameterName"/>); null when the configuration as a whole was.
        /// </summary>
        public string ParamName
        {
            get { return ParameterName; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ParameterName", ParameterName);
        }
    }
}
