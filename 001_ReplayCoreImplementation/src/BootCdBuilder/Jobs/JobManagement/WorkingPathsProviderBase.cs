/*
 * Holds the two roots that every provider path hangs from: a working directory found from the
 * location of this assembly, and a temporary directory with a random name chosen once per
 * instance. The working directory is wrapped in Lazy, so it is computed on first read, while
 * TempDirectory is fixed in the constructor. The remaining getters build host tool,
 * unpacked-image, registry hive and ISO staging paths from those two roots.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public class WorkingPathsProviderBase : IWorkingPathsProviderBase
    {
        public const string BootCdBuilderDirectoryNameTemplate = "BootCdBuilder_";

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "It allows us not to call the same code in each subclass")]
        public WorkingPathsProviderBase()
        {
            // A Lazy<T> built from a delegate uses thread-safe one-time initialization, so
            // GetWorkingDirectory runs at most once per instance.
            this.WorkingDirectory = new Lazy<string>(GetWorkingDirectory);

            // Virtual call from the constructor: derived field initializers have already run at
            // this point, but derived constructor bodies have not.
            InitializeTempDirectory();
        }

        public virtual string RegToolPath
        {
            get
            {
                // Uses the host's system folder, for example C:\Windows\System32\reg.exe, not a
                // copy inside the unpacked image.
                return Path.Combine(Environment.SystemDirectory, "reg.exe");
            }
        }

        public virtual string UnpackedObnoriaDirectory
        {
            get
            {
                return Path.Combine(this.TempDirectory, "UnpackedObnoria");
            }
        }

        public virtual string NetworkSettingsRegFilePath
        {
            get
            {
                return Path.Combine(this.TempDirectory, "NetworkSettings.reg");
            }
        }

        public virtual string OfflineRegistryDataFileSoftware
        {
            get
            {
                // Points at the image's own hive files under its config folder, not at the host's
                // registry.
                return Path.Combine(UnpackedObnoriaDirectory, @"Windows\System32\config\software");
            }
        }

        public virtual string OfflineRegistryDataFileSystem
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, @"Windows\System32\config\SYSTEM");
            }
        }

        public virtual string IsoSourcesDirectory
        {
            get
            {
                return Path.Combine(TempDirectory, "Iso");
            }
        }

        public virtual string UnpackedDriversDirectory
        {
            get
            {
                return Path.Combine(TempDirectory, "UnpackedDrivers");
            }
        }

        public virtual string TempDirectory { get; private set; }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "It is used for lazy initialization")]
        protected Lazy<string> WorkingDirectory { get; private set; }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This is not a property")]
        protected virtual string GetWorkingDirectory()
        {
            Assembly thisExe = Assembly.GetExecutingAssembly();
            Uri uri = new Uri(thisExe.CodeBase);
            string path = uri.LocalPath;
            string directory = Path.GetDirectoryName(path);
            string workingDirectory = Path.Combine(directory, @"..\");
            return workingDirectory;
        }

        protected virtual void InitializeTempDirectory()
        {
            // Only the path is chosen here; nothing is created on disk. Each instance gets its own
            // random name, for example <temp>\BootCdBuilder_ab3c9def.x2k, so separate providers
            // get separate trees.
            this.TempDirectory =
                Path.Combine(Path.GetTempPath(),
                    String.Format(CultureInfo.InvariantCulture, "{0}{1}", BootCdBuilderDirectoryNameTemplate, Path.GetRandomFileName()));
        }
    }
}
