/*
 * Maps a Windows PE type to a new paths provider; only Win10x64 is handled, and any other value
 * throws NotSupportedException.
 */
using System;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public class WorkingPathsProviderFactory : IWorkingPathsProviderFactory
    {
        public IWorkingPathsProvider Create(WindowsPeType windowsPeType)
        {
            switch (windowsPeType)
            {
                case WindowsPeType.Win10x64:
                    {
                        // A new instance on every call, so each call also gets its own temporary
                        // directory.
                        return new Windows10X64WorkingPathsProvider();
                    }

                default:
                    {
                        throw new NotSupportedException();
                    }
            }
        }
    }
}
