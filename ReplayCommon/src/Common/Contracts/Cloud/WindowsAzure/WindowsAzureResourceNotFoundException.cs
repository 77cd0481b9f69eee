/*
 * Reports an Azure resource that cannot be found. The constructors follow the usual .NET exception
 * pattern; the protected one passes serialization info and context on to the base.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureResourceNotFoundException : Exception
    {
        public WindowsAzureResourceNotFoundException()
        {
        }

        public WindowsAzureResourceNotFoundException(string message)
            : base(message)
        {
        }

        public WindowsAzureResourceNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected WindowsAzureResourceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
