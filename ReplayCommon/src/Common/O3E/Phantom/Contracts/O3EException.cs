using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    public class O3EException : Exception
    {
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

        public O3EException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>The code the O3E server returned, 0 when none.</summary>
        public int ErrorCode { get; }
    }
}
