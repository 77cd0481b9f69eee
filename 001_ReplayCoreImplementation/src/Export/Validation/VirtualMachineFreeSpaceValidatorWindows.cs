using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation
{
    /// <summary>
    /// The free space check of an export to a Windows folder (VMware Workstation, VirtualBox on Windows): the folder of
    /// the machine must hold its disks; the disks of a machine already there (files matching the disk pattern, e.g.
    /// "*.vmdk") are replaced, so their size counts as free.
    /// </summary>
    public class VirtualMachineFreeSpaceValidatorWindows : VirtualMachineFreeSpaceValidatorBase
    {
        private readonly IIOFacade _ioFacade;
        private readonly string _path;
        private readonly string _diskFilePattern;

        public VirtualMachineFreeSpaceValidatorWindows(IEnumerable<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, IIOFacade ioFacade, string path, string diskFilePattern)
            : base(volumeImages, freeSpaceRetriever)
        {
            _ioFacade = ioFacade;
            _path = path;
            _diskFilePattern = diskFilePattern;
        }

        protected override IEnumerable<string> TargetPaths
        {
            get { return new[] { _path }; }
        }

        protected override ulong GetVirtualMachineCurrentSize(string targetPath)
        {
            if (!_ioFacade.Directory.Exists(targetPath))
            {
                return 0;
            }

            return _ioFacade.Directory.EnumerateFiles(targetPath, _diskFilePattern)
                .Aggregate(0UL, (size, file) => size + (ulong)new FileInfo(file).Length);
        }
    }
}
