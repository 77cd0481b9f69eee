using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Contracts.Exceptions
{
    /// <summary>
    /// A native function of the virtual disk library returned an error code.
    /// </summary>
    [Serializable]
    public class VddkApiException : Exception
    {
        public VddkApiException()
        {
        }

        public VddkApiException(string message)
            : base(message)
        {
        }

        public VddkApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance with the error code and the library's text for it.
        /// </summary>
        public VddkApiException(VixError error, string errorDescription)
            : base(string.Format(CultureInfo.InvariantCulture, "{0} (VDDK error {1}: {2})", errorDescription, (ulong)error & 0xFFFF, error))
        {
            Error = error;
            ErrorDescription = errorDescription;
        }

        protected VddkApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Error = (VixError)info.GetUInt64("Error");
            ErrorDescription = info.GetString("ErrorDescription");
        }

        /// <summary>
        /// The error code the library returned.
        /// </summary>
        public VixError Error { get; private set; }

        /// <summary>
        /// The library's text for the error code.
        /// </summary>
        public string ErrorDescription { get; private set; }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Error", (ulong)Error);
            info.AddValue("ErrorDescription", ErrorDescription);
        }
    }
}
