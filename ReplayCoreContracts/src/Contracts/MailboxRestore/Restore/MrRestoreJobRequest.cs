/*
 * A restore request run as a background job. It says what to restore, where to (restore
 * destination, MAPI profile, user entry, primary and overflow PST files, PST and plain
 * directories), the credentials to use, and whether to go on or stop after an error. The copy
 * constructor keeps the source's job id and swaps in a new set of objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [DataContract(Name = "mrRestoreJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class MrRestoreJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// An empty constructor for serialization and for callers that set the properties one by
        /// one.
        /// </summary>
        public MrRestoreJobRequest()
        {
        }

        /// <summary>
        /// A copy of <paramref name="request"/> (same job) that restores only <paramref name="objectsToRestore"/>:
        /// the part of a restore that one database's host carries out.
        /// </summary>
        public MrRestoreJobRequest(MrRestoreJobRequest request, ObjectToRestoreCollection objectsToRestore)
        {
            if (request == null)
            {
                // A null source is refused at once, before any property of the copy is set.
                throw new ArgumentNullException("request");
            }

            // Twelve properties are copied here. Any member not assigned keeps its default value
            // in the copy.
            JobId = request.JobId;
            Force = request.Force;
            AgentIds = request.AgentIds;
            RestoreDestination = request.RestoreDestination;
            // Profile, UserInfo, PrimaryPstFile and OverflowPstFile are classes, so the copy
            // shares these objects with the source, and a change through one shows in the other.
            Profile = request.Profile;
            UserInfo = request.UserInfo;
            ErrorHandlingMode = request.ErrorHandlingMode;
            PrimaryPstFile = request.PrimaryPstFile;
            PrimaryPstDirectory = request.PrimaryPstDirectory;
            OverflowPstFile = request.OverflowPstFile;
            Directory = request.Directory;
            Credentials = request.Credentials;
            // The source's ObjectsToRestore is ignored. The given collection is stored as passed,
            // null included.
            ObjectsToRestore = objectsToRestore;
        }

        [DataMember(Name = "objectsToRestore")]
        public ObjectToRestoreCollection ObjectsToRestore { get; set; }

        [DataMember(Name = "restoreDestination")]
        public RestoreDestination RestoreDestination { get; set; }

        [DataMember(Name = "profile")]
        public MapiProfile Profile { get; set; }

        [DataMember(Name = "userInfo")]
        public AddressBookEntry UserInfo { get; set; }

        [DataMember(Name = "errorHandlingMode")]
        public ErrorHandlingMode ErrorHandlingMode { get; set; }

        [DataMember(Name = "primaryPstFile")]
        public PstFile PrimaryPstFile { get; set; }

        [DataMember(Name = "primaryPstDirectory")]
        public string PrimaryPstDirectory { get; set; }

        [DataMember(Name = "overflowPstFile")]
        public PstFile OverflowPstFile { get; set; }

        [DataMember(Name = "directory")]
        public string Directory { get; set; }

        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }
    }
}
