/*
 * Pairs a file version with the volume image header stored in its custom metadata under "header".
 * It exposes the version's number, parent, commit state, epoch and creation time for the
 * repository jobs.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs {
    public class FileVersionInfo {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Null when the header could not be read. Epoch, PreviousEpoch and CreatedTimestamp
        /// dereference it, so use them only when HasHeader is true.
        /// </summary>
        private readonly VolumeImageHeader _header;
        private readonly FileVersionSpecification _specification;
        
        public FileVersionInfo(IFileVersion fileVersion, VolumeImageHeader header) {
            FileVersion = fileVersion as IFileVersionInternal;
            _header = header;
            _specification = FileVersion.Specification;
        }

        public ulong Number => FileVersion.Number;
        public ulong ParentNumber => _specification.ParentNumber;
        public bool Committed => _specification.Committed;
        public IFileVersionInternal FileVersion { get; private set; }
        public uint Epoch => _header.ReplayInfo.Number;
        public uint PreviousEpoch => _header.ReplayInfo.PreviousImageNumber;
        public bool HasHeader => _header != null;
        public DateTime CreatedTimestamp => _header.ReplayInfo.UtcTimestamp;

        /// <summary>
        /// Only a DedupeVolumeManagerException is caught; it is logged and the result is still
        /// returned with a null header, which the jobs filter out through HasHeader. Other
        /// exceptions reach the caller.
        /// </summary>
        public static FileVersionInfo Read(IFileVersion fileVersion) {
            VolumeImageHeader header = null;
            try {
                header = fileVersion.ReadCustomMetadata<VolumeImageHeader>("header");
            } catch (Core.Contracts.DedupeVolumeManager.DedupeVolumeManagerException ex) {
                _logger.ErrorException(ex, "Failed to read file version header. RPFS file id: {0}", fileVersion.Number);
            }
            return new FileVersionInfo(fileVersion, header);
        }

        public override string ToString() {
            // Without a header only the number and the parent from the specification can be shown.
            if (_header == null) {
                return string.Format(CultureInfo.InvariantCulture, "number: {0}, parent: {1}", Number, ParentNumber);
            }
            return string.Format(CultureInfo.InvariantCulture, "number: {0}, parent: {1}, epoch: {2}, previous: {3}",
                FileVersion.Number, ParentNumber, Epoch, PreviousEpoch);
        }
    }
}
