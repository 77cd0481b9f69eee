/*
 * Defines the exception the O3E layer throws. Alongside the message and an optional inner
 * exception, it can carry an ErrorCode that the server or library reported. Its five constructors
 * pair a message with or without a code and with or without a cause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    /// <summary>
    /// Catch this type and inspect ErrorCode to tell failures apart, for instance DiskFull from
    /// AccessDenied.
    /// </summary>
    [Serializable]
    public class O3EException : Exception
    {
        /// <summary>
        /// Leaves ErrorCode at its default, value 0, which is Success, the first enum member,
        /// meaning no code was given.
        /// </summary>
        public O3EException()
        {
        }

        public O3EException(string message)
            : base(message)
        {
        }

        public O3EException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Use this overload when the server returned a code; the code can only be set in a
        /// constructor, because the property has a getter only.
        /// </summary>
        public O3EException(string message, ErrorCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Wraps a lower-level exception while still keeping the server's code.
        /// </summary>
        public O3EException(string message, ErrorCode errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>The code the O3E server or library returned; <see cref="O3EFileSystem.Data.ErrorCode.Success"/> when none.</summary>
        public ErrorCode ErrorCode { get; }
    }
}
