/*
 * Exception with a fixed localized message from StorageLocalization and the caught exception as
 * its inner exception; it has only this one constructor, which the suppression attributes
 * acknowledge.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Storage
{
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "Not needed")]
    [SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "No plan to serialize")]
    public class MongoServiceControlException : InvalidOperationException
    {
        public MongoServiceControlException(Exception innerException)
            : base(StorageLocalization.MongoServiceControlExceptionMessage, innerException)
        {
        }
    }
}
