using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent
{
    [DataContract(Name = "virtualDiskContentActionResultType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualDiskContentActionResultType
    {
        [EnumMember]
        Success = 0,

        [EnumMember]
        SuccessWithError = 1,

        [EnumMember]
        Error = 2,

        [EnumMember]
        Warning = 3,

        /// <summary>
        /// The action failed and is to be rolled back (the same as <see cref="Warning"/>).
        /// </summary>
        Failed = Warning,

        /// <summary>
        /// The same as <see cref="Success"/>.
        /// </summary>
        Succeded = Success,

        /// <summary>
        /// The action stopped on an unexpected error and is to be rolled back (the same as <see cref="Failed"/>).
        /// </summary>
        UnexpectedExit = Failed,

        /// <summary>
        /// The action stopped on an unexpected error on a disk that is not to be removed (a USB key); it is
        /// not rolled back (the same as <see cref="Error"/>).
        /// </summary>
        UnexpectedExitProtected = Error
    }
}
