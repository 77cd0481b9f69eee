/*
 * A directory node of a repository file system. It lists its child directories and files, finds
 * objects by path, creates children, and takes in or gives up existing objects through Attach and
 * Detach.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A directory of a repository's file system.
    /// </summary>
    public interface IDirectory : IFileSystemObject
    {
        bool SupportsProgress { get; }

        IEnumerable<IDirectory> Subdirectories { get; }

        IEnumerable<IFile> Files { get; }

        IFileSystemObject LocateObjectByPath(string path);

        IDirectory CreateDirectory(string name);

        IDirectory CreateOrOpenDirectory(string name);

        IFile CreateFile(string name);

        IFile CreateOrOpenFile(string name);

        ulong GetFileVersionsCount();

        void ValidateAndRepair();

        void Attach(IFileSystemObject item);

        bool Detach(IFileSystemObject item);
    }
}
