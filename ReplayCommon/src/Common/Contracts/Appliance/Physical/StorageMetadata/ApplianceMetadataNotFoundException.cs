/*
 * Exception for appliance storage metadata that could not be found, with the usual four
 * constructors; [Serializable] and the protected constructor let it be serialized and rebuilt
 * across a boundary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [Serializable]
    public class ApplianceMetadataNotFoundException : Exception
    {
        public ApplianceMetadataNotFoundException()
        {
        }

        public ApplianceMetadataNotFoundException(string message)
            : base(message)
        {
        }

        public ApplianceMetadataNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ApplianceMetadataNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
