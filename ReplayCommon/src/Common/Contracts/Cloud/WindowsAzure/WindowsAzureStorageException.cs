/*
 * Reports a failure in Azure storage. It has the same four constructors as the other exceptions
 * here, each handing its arguments to Exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureStorageException : Exception
    {
        public WindowsAzureStorageException()
        {
        }

        public WindowsAzureStorageException(string message)
            : base(message)
        {
        }

        public WindowsAzureStorageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected WindowsAzureStorageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
