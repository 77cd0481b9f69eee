using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Finds the patches installed over the Core: each patch leaves its description (a serialized
    /// <see cref="Patch"/>) as an .xml file in the "Patches" folder below the Core's folder.
    /// </summary>
    public class PatchDetector : IPatchDetector
    {
        private const string PatchesFolderName = "Patches";

        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        public PatchDetector()
            : this(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory))
        {
        }

        public PatchDetector(DirectoryInfo rootDir)
        {
            RootDir = rootDir;
            ExcludeFiles = new Collection<string>();
        }

        public DirectoryInfo RootDir { get; private set; }

        public Collection<string> ExcludeFiles { get; private set; }

        /// <summary>
        /// No record of the shipped files' hashes is kept with the Core, so no file is known to be
        /// modified by hand.
        /// </summary>
        public bool ContainsManuallyModifiedFiles()
        {
            return false;
        }

        public PatchCollection GetInstalledPatches()
        {
            var result = new PatchCollection();
            var patchesDir = new DirectoryInfo(Path.Combine(RootDir.FullName, PatchesFolderName));
            if (!patchesDir.Exists)
            {
                return result;
            }

            var serializer = new DataContractSerializer(typeof(Patch));
            foreach (var file in patchesDir.GetFiles("*.xml").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using (var stream = file.OpenRead())
                    {
                        result.Add((Patch)serializer.ReadObject(stream));
                    }
                }
                catch (SerializationException e)
                {
                    _logger.WarnException(e, "The patch description '{0}' cannot be read", file.FullName);
                }
            }

            return result;
        }

        /// <summary>
        /// The installed patches (other than the patch itself) that replace a file the patch also
        /// replaces; files in ExcludeFiles are left out of the comparison.
        /// </summary>
        public PatchCollection FindConflictingPatches(IEnumerable<Patch> installedPatches, Patch currentPatch)
        {
            var currentFiles = new HashSet<string>(currentPatch.Files.Except(ExcludeFiles, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            return new PatchCollection(installedPatches
                .Where(p => !string.Equals(p.Name, currentPatch.Name, StringComparison.OrdinalIgnoreCase))
                .Where(p => p.Files.Any(currentFiles.Contains))
                .ToList());
        }
    }
}
