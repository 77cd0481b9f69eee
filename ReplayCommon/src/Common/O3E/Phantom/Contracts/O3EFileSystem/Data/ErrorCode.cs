/*
 * Lists the outcomes an O3E server or library can report, serialized by member name. Success comes
 * first. It is followed by groups for failed logins and credentials, a forbidden state, lack of
 * space, objects that exist or are busy, timeouts and missing service, and virtual file system
 * errors.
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
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data
{
    [DataContract]
    public enum ErrorCode
    {
        /// <summary>
        /// Success is value 0, the default of the type, so an ErrorCode that was never set reads as
        /// Success.
        /// </summary>
        [EnumMember]
        Success,
        [EnumMember]
        AccessDenied,
        /// <summary>
        /// Several members name close cases of a failed login; code that only needs to know whether
        /// credentials failed must test each of them.
        /// </summary>
        [EnumMember]
        AuthenticationFailure,
        [EnumMember]
        BadCredentials,
        [EnumMember]
        BadUserPassword,
        [EnumMember]
        O3E_ERROR_EXCHANGE_INVALID_LOGIN_CREDENTIALS,
        [EnumMember]
        InvalidNetworkCredentials,
        [EnumMember]
        InvalidSecret,
        [EnumMember]
        NotAuthorizedUser,
        [EnumMember]
        EXCEPTION_USER_ALREADY_EXISTS,
        // The object is in a state that forbids the operation (for instance a read-only repository).
        [EnumMember]
        Status,
        /// <summary>
        /// DiskFull, NoSpace, NotEnoughSpace and StoreFull all report lack of room; treat them
        /// alike where only that matters.
        /// </summary>
        [EnumMember]
        DiskFull,
        [EnumMember]
        NoSpace,
        [EnumMember]
        NotEnoughSpace,
        [EnumMember]
        RepSize,
        [EnumMember]
        RepoSize,
        [EnumMember]
        StoreFull,
        [EnumMember]
        Exist,
        [EnumMember]
        ObjectInUse,
        [EnumMember]
        WriteProtection,
        /// <summary>
        /// TimeOut and ErrorServerTimeout are separate values, so a check for a timeout has to test
        /// both.
        /// </summary>
        [EnumMember]
        TimeOut,
        [EnumMember]
        ErrorServerNoService,
        [EnumMember]
        ErrorServerTimeout,
        /// <summary>
        /// Numeric values follow member order, so add new members at the end to keep the values of
        /// the existing ones.
        /// </summary>
        [EnumMember]
        VFS_File_Not_Found,
        [EnumMember]
        VFS_Path_Not_Found,
        [EnumMember]
        VFS_No_Creds,
        [EnumMember]
        VFS_No_Disk_Space,
        [EnumMember]
        VFS_No_Permission,
        [EnumMember]
        VFS_Operation_Aborted
    }
}
