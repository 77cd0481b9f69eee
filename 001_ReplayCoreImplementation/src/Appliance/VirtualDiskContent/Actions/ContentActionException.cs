#region Usings

using System;
using System.Runtime.Serialization;

#endregion

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
    /// <summary>
    /// Content action exception
    /// </summary>
    [Serializable]
    public class ContentActionException : Exception
    {
        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public ContentActionException() { }

        /// <summary>
        /// Initializes the exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="baseException">Base exception</param>
        public ContentActionException(string message, Exception baseException)
            : base(message, baseException)
        {
        }

        /// <summary>
        /// Initializes the exception
        /// </summary>
        /// <param name="message">Message</param>
        public ContentActionException(string message) 
            : base(message)
        {
        }

        /// <summary>
        /// Original constructor
        /// </summary>
        /// <param name="serializationInfo"></param>
        /// <param name="context"></param>
        protected ContentActionException(SerializationInfo serializationInfo, StreamingContext context)
            : base(serializationInfo, context)
        {
        }
        #endregion
    }
}
