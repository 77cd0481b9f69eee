namespace Replay.Common.Implementation.Utilities
{
    using System;

    /// <summary>
    /// A file that a <see cref="DirectoryHelper"/> copied, deleted or failed to copy.
    /// </summary>
    public class DirectoryHelperFileEventArgs : EventArgs
    {
        public DirectoryHelperFileEventArgs(string sourceFile, string destinationFile, Exception exception)
        {
            SourceFile = sourceFile;
            DestinationFile = destinationFile;
            Exception = exception;
        }

        public string SourceFile { get; private set; }

        public string DestinationFile { get; private set; }

        public Exception Exception { get; private set; }
    }
}
