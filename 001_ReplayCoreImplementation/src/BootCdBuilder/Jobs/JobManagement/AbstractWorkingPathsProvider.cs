/*
 * Turns fixed relative fragments of a boot-CD kit layout into full paths for a build job. Source
 * paths are joined to the lazily resolved working directory from WorkingPathsProviderBase.
 * Destination paths are joined to the per-instance temporary tree: either the unpacked image under
 * UnpackedObnoriaDirectory or the ISO staging tree under IsoSourcesDirectory. Platform-specific
 * source locations are left abstract for subclasses such as Windows10X64WorkingPathsProvider. Some
 * destinations are built from other virtual properties, so overriding one of those also moves the
 * paths derived from it. Every getter recomputes its path on each read and touches no file.
 */
using System.IO;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public abstract class AbstractWorkingPathsProvider : WorkingPathsProviderBase, IWorkingPathsProvider
    {
        #region source confiuration stuff

        /// <summary>
        /// Every fragment here is relative with no leading separator. Path.Combine discards
        /// everything before a rooted part, so a leading backslash would make the result escape the
        /// working or temp directory.
        /// </summary>
        private readonly string _bootFilesDirectory = @"BootCdKit\Boot\*";
        private readonly string _bootFilesDestDirectory = @"Program Files\RalriDor\URC\Boot";
        /// <summary>
        /// A trailing \* survives Path.Combine unchanged, so getters built from such fields return
        /// copy patterns rather than plain directory names.
        /// </summary>
        private readonly string _miscFilesDirectory = @"BootCdKit\Misc\*";
        private readonly string _miscFilesDestDirectory = @"Windows\System32";
        private readonly string _startnetCmdFilePath = "startnet.cmd";
        private readonly string _driversFilesDirectory = @"BootCdKit\Drivers\*";
        private readonly string _driversFilesDestDirectory = @"Drivers";
        private readonly string _registrySettingsDirectory = @"BootCdKit\RegistrySettings";
        /// <summary>
        /// Only a file name; RegistrySettingsFilePath joins it to the registry settings directory,
        /// whose fragment, unlike the Boot, Misc and Drivers ones, carries no wildcard.
        /// </summary>
        private readonly string _registrySettingsFilePath = "AASystem.reg";
        private readonly string _rrcDestDirectory = @"Program Files\RalriDor\URC";
        private readonly string _sumDestDirectory = @"Program Files\RalriDor\SUM";
        private readonly string _ultraVncDestDirectory = @"Program Files\UltraVnc";
        private readonly string _ultraVncIniFilePath = "ultravnc.ini";
        private readonly string _farManagerDestDirectory = @"Program Files\FarManager";
        private readonly string _chromiumDestDirectory = @"Program Files\Chromium";
        private readonly string _puttyDestDirectory = @"Program Files\Putty";
        private readonly string _oscdimgToolPath = @"BootCdKit\Tools\oscdimg.exe";
        private readonly string _peimgToolPath = @"BootCdKit\Tools\peimg.exe";
        private readonly string _imagexToolPath = @"BootCdKit\Tools\imagex.exe";
        /// <summary>
        /// This field and the next are joined to IsoSourcesDirectory, the ISO staging tree, not to
        /// the unpacked image.
        /// </summary>
        private readonly string _destinationObnoria = @"sources\boot.obnoria";
        private readonly string _bootSectorDataPath = @"boot\etfsboot.com";

        #endregion

        /// <summary>
        /// Source locations that differ by platform; each concrete provider supplies its own kit
        /// fragments for them.
        /// </summary>
        public abstract string IsoDirectory { get; }

        public abstract string ObnoriaImagePath { get; }

        public abstract string UltraVncDirectory { get; }

        public abstract string UltraVncExecutablePath { get; }

        public abstract string FarManagerDirectory { get; }

        public abstract string ChromiumDirectory { get; }

        public abstract string PuttyDirectory { get; }

        public abstract string AADriversDirectory { get; }

        public abstract string SystemDirectory { get; }

        public abstract string RuntimesDirectory { get; }

        public abstract string RrcDirectory { get; }

        public abstract string StartupMenuDirectory { get; }

        public virtual string PeMiscFilesDirectory
        {
            get
            {
                // Example: with the working directory C:\App\bin\..\ this yields
                // C:\App\bin\..\BootCdKit\Misc\*; the .. is left in place and resolved by the file
                // system when the path is used.
                return Path.Combine(WorkingDirectory.Value, _miscFilesDirectory);
            }
        }

        public virtual string PeMiscFilesDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _miscFilesDestDirectory);
            }
        }

        public virtual string StartnetCmdFilePath
        {
            get
            {
                // Built from the fields directly rather than from PeMiscFilesDestinationDirectory,
                // so overriding that property does not move startnet.cmd; by default it is
                // <temp>\UnpackedObnoria\Windows\System32\startnet.cmd.
                return Path.Combine(UnpackedObnoriaDirectory, _miscFilesDestDirectory,_startnetCmdFilePath);
            }
        }

        /// <summary>
        /// Not virtual, but it follows any override of PeMiscFilesDestinationDirectory; by default
        /// it is Windows\System32\drivers inside the unpacked image.
        /// </summary>
        public string AADriversDestinationDirectory
        {
            get
            {
                return Path.Combine(this.PeMiscFilesDestinationDirectory, "drivers");
            }
        }

        /// <summary>
        /// Same path as PeMiscFilesDestinationDirectory, so system files and misc files share one
        /// target folder.
        /// </summary>
        public string SystemDestinationDirectory
        {
            get
            {
                return this.PeMiscFilesDestinationDirectory;
            }
        }

        public virtual string RegistrySettingsDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _registrySettingsDirectory);
            }
        }

        public virtual string RegistrySettingsFilePath
        {
            get
            {
                return Path.Combine(RegistrySettingsDirectory, _registrySettingsFilePath);
            }
        }

        public virtual string RrcDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _rrcDestDirectory);
            }
        }

        public virtual string StartupMenuDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _sumDestDirectory);
            }
        }

        public virtual string UltraVncDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _ultraVncDestDirectory);
            }
        }

        public virtual string FarManagerDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _farManagerDestDirectory);
            }
        }

        public virtual string ChromiumDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _chromiumDestDirectory);
            }
        }

        public virtual string PuttyDestinationDirectory
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _puttyDestDirectory);
            }
        }

        /// <summary>
        /// Follows overrides of UltraVncDestinationDirectory, so the ini path stays beside the
        /// copied UltraVNC files.
        /// </summary>
        public virtual string UltraVncIniFilePath
        {
            get
            {
                return Path.Combine(UltraVncDestinationDirectory, _ultraVncIniFilePath);
            }
        }

        public virtual string OscdimgToolPath
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _oscdimgToolPath);
            }
        }

        public virtual string PeimgToolPath
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _peimgToolPath);
            }
        }

        public virtual string ImagexToolPath
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _imagexToolPath);
            }
        }

        public virtual string BootSectorDataPath
        {
            get
            {
                // Looked up in the temporary ISO tree, not in the kit, so this path depends on
                // TempDirectory rather than on the working directory.
                return Path.Combine(IsoSourcesDirectory, _bootSectorDataPath);
            }
        }

        public virtual string DestinationObnoria
        {
            get
            {
                return Path.Combine(IsoSourcesDirectory, _destinationObnoria);
            }
        }

        public string BootPath
        {
            get
            {
                // Not virtual, so subclasses cannot relocate the boot source pattern or
                // BootDestinationPath.
                return Path.Combine(WorkingDirectory.Value, _bootFilesDirectory);
            }
        }

        public string BootDestinationPath
        {
            get
            {
                return Path.Combine(UnpackedObnoriaDirectory, _bootFilesDestDirectory);
            }
        }

        public virtual string DriversDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _driversFilesDirectory);
            }
        }

        public virtual string DriversDestinationDirectory
        {
            get
            {
                // Unlike AADriversDestinationDirectory, this lands in the ISO staging tree, at
                // <temp>\Iso\Drivers, rather than inside the unpacked image.
                return Path.Combine(IsoSourcesDirectory, _driversFilesDestDirectory);
            }
        }
    }
}
