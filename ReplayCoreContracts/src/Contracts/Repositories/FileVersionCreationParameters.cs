using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// How a new version of a repository file is created: how it is written, its parent version (0
    /// for a base version) and, when given, the index file it reuses.
    /// </summary>
    public class FileVersionCreationParameters
    {
        public FileVersionCreationParameters(FileVersionParameters parameters, ulong parentVersionNumber, DateTimeOffset? created, ulong? indexFileId)
        {
            Parameters = parameters;
            ParentVersionNumber = parentVersionNumber;
            Created = created;
            IndexFileId = indexFileId;
        }

        public FileVersionParameters Parameters { get; private set; }

        public ulong ParentVersionNumber { get; private set; }

        /// <summary>
        /// The creation time to record; null for now.
        /// </summary>
        public DateTimeOffset? Created { get; private set; }

        public ulong? IndexFileId { get; private set; }
    }
}
