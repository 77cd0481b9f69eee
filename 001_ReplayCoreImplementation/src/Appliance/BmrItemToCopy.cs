using System.Collections.ObjectModel;

namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// A file or folder of the recovery (BMR) content: its display name, where it goes on the
    /// target, and the places it may be copied from, in order.
    /// </summary>
    public class BmrItemToCopy
    {
        public BmrItemToCopy(string name, string targetPath, bool isFolder, Collection<BmrSourceFileInfo> sourceFiles)
        {
            Name = name;
            TargetPath = targetPath;
            IsFolder = isFolder;
            SourceFiles = sourceFiles ?? new Collection<BmrSourceFileInfo>();
        }

        public string Name { get; private set; }

        public string TargetPath { get; private set; }

        public bool IsFolder { get; private set; }

        public Collection<BmrSourceFileInfo> SourceFiles { get; private set; }
    }
}
