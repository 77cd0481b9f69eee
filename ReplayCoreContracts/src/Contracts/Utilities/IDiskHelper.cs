/*
 * Path queries: whether a path is a folder, and the byte sizes of a whole folder or of one file.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Utilities
{
    public interface IDiskHelper
    {
        bool IsDirectory(string path);

        long GetDirectorySize(string path);

        long GetFileSize(string path);
    }
}
