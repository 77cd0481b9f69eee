/*
 * Supplies the 64-bit Windows 10 source locations that AbstractWorkingPathsProvider leaves
 * abstract, each one joining an x64-specific kit fragment to the shared working directory. All
 * inherited destination paths stay as the base class defines them, so for this platform only the
 * places files come from change. It also adds a UEFI boot sector path that the abstract class has
 * no member for.
 */
using System.IO;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
    public class Windows10X64WorkingPathsProvider : AbstractWorkingPathsProvider
    {
        /// <summary>
        /// Trailing wildcards make most of these copy patterns; the OBNORIA and winvnc.exe entries are
        /// single files.
        /// </summary>
        private readonly string _isoDirectory = @"BootCdKit\Iso_x64\*";
        private readonly string _obnoriaImagePath = @"BootCdKit\WinPe\winpe_10_x64.obnoria";
        private readonly string _driversDirectory = @"BootCdKit\AaDrivers_x64\*";
        private readonly string _runtimesDirectory = @"BootCdKit\RecoveryTools_x64\DLLs\*";
        private readonly string _rrcDirectory = @"BootCdKit\RecoveryTools_x64\Rrc_x64\*";
        private readonly string _startupMenuDirectory = @"BootCdKit\RecoveryTools_x64\Sum_x64\*";
        /// <summary>
        /// Relative to the ISO staging tree rather than the kit, next to the inherited
        /// boot\etfsboot.com path.
        /// </summary>
        private readonly string _uefiBootSectorDataPath = @"boot\Efisys.bin";
        private readonly string _systemDirectory = @"BootCdKit\system32\x64\*";
        private readonly string _ultraVncDirectory = @"BootCdKit\Tools\UltraVnc_x64\*";
        /// <summary>
        /// Lies in the same folder that _ultraVncDirectory matches with its wildcard, so the
        /// executable is among the files that pattern covers.
        /// </summary>
        private readonly string _ultraVncExecutablePath = @"BootCdKit\Tools\UltraVnc_x64\winvnc.exe";
        private readonly string _farManagerDirectory = @"BootCdKit\Tools\FarManager_x64\*";
        private readonly string _chromiumDirectory = @"BootCdKit\Tools\Chromium_x64\*";
        private readonly string _puttyDirectory = @"BootCdKit\Tools\Putty_x64\*";

        public override string IsoDirectory
        {
            get
            {
                // Reading WorkingDirectory.Value runs GetWorkingDirectory only on first use; later
                // reads from this or any other getter reuse the cached value.
                return Path.Combine(WorkingDirectory.Value, _isoDirectory);
            }
        }

        public override string ObnoriaImagePath
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _obnoriaImagePath);
            }
        }

        public override string AADriversDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _driversDirectory);
            }
        }

        public override string SystemDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _systemDirectory);
            }
        }

        public override string RuntimesDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _runtimesDirectory);
            }
        }

        public override string RrcDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _rrcDirectory);
            }
        }

        public override string StartupMenuDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _startupMenuDirectory);
            }
        }

        /// <summary>
        /// Declared only on this class, not on AbstractWorkingPathsProvider, so code holding the
        /// abstract type needs a cast to reach it; by default it resolves to
        /// &lt;temp&gt;\Iso\boot\Efisys.bin.
        /// </summary>
        public string UefiBootSectorDataPath
        {
            get
            {
                return Path.Combine(IsoSourcesDirectory, _uefiBootSectorDataPath);
            }
        }

        public override string UltraVncDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _ultraVncDirectory);
            }
        }

        public override string UltraVncExecutablePath
        {
            get
            {
                // A file path, not a pattern: the \* that ends the directory fragment is absent
                // here.
                return Path.Combine(WorkingDirectory.Value, _ultraVncExecutablePath);
            }
        }

        public override string FarManagerDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _farManagerDirectory);
            }
        }

        public override string ChromiumDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _chromiumDirectory);
            }
        }

        public override string PuttyDirectory
        {
            get
            {
                return Path.Combine(WorkingDirectory.Value, _puttyDirectory);
            }
        }
    }
}
