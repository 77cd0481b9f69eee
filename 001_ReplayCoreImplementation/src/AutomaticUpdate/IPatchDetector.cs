/*
 * Describes patch inspection rooted at RootDir. It lists installed patches, finds which patches in
 * a given set conflict with a current patch, and checks for manually modified files. ExcludeFiles
 * is a mutable collection of strings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    public interface IPatchDetector
    {
        bool ContainsManuallyModifiedFiles();
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "That's correct")]
        PatchCollection GetInstalledPatches();

        PatchCollection FindConflictingPatches(IEnumerable<Patch> installedPatches, Patch currentPatch);

        DirectoryInfo RootDir { get; }
        Collection<string> ExcludeFiles { get; }
    }
}
