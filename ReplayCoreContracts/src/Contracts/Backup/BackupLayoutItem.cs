using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// A folder of the archive layout: a segment (by number), or below it a core, a machine, a
    /// volume (by id) or an epoch (by number). Its children are read when first asked for.
    /// </summary>
    public class BackupLayoutItem
    {
        public BackupLayoutItem(string path, Guid id, uint number, Func<IEnumerable<BackupLayoutItem>> readChildren)
        {
            Path = path;
            Id = id;
            Number = number;
            Children = new Lazy<IEnumerable<BackupLayoutItem>>(readChildren ?? (() => new BackupLayoutItem[0]));
        }

        public string Path { get; private set; }

        public Guid Id { get; private set; }

        public uint Number { get; private set; }

        public Lazy<IEnumerable<BackupLayoutItem>> Children { get; private set; }
    }
}
