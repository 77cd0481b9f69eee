using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.BootCdBuilder.Service
{
    /// <summary>
    /// Starts the build of a boot CD ISO image (Windows PE) as a background job and checks what the build needs: its
    /// output files, the network settings written into the image and the tools of the boot CD kit.
    /// </summary>
    public class BootCdBuilderService : BaseService, IBootCdBuilderService
    {
        private const string OutputFolderName = "BootCd";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IWorkingPathsProviderFactory _workingPathsProviderFactory;
        private readonly IIOFacade _ioFacade;
        private readonly string _defaultOutputPath;

        private Guid? _buildingIsoJobId;

        public BootCdBuilderService(IServiceHost serviceHost, IBackgroundJobService backgroundJobService, IWorkingPathsProviderFactory workingPathsProviderFactory, IIOFacade ioFacade)
        {
            _backgroundJobService = backgroundJobService;
            _workingPathsProviderFactory = workingPathsProviderFactory;
            _ioFacade = ioFacade;
            _defaultOutputPath = Path.Combine(serviceHost.Configuration.DataFolder, OutputFolderName);
        }

        /// <summary>
        /// The folder of the Core's data where built images and their logs go unless the request names another.
        /// </summary>
        public string DefaultOutputPath
        {
            get { return _defaultOutputPath; }
        }

        /// <summary>
        /// The info of the last build started (running or ended, with its steps), or null when none was.
        /// </summary>
        public BackgroundJobInfo GetBuildingIsoJobInfo
        {
            get
            {
                var id = _buildingIsoJobId;
                return id == null ? null : _backgroundJobService.BackgroundJobsProvider.GetInfoById(id.Value);
            }
        }

        public string GetUltraVncExecutableFilePath(BootCdBuilderRequest request)
        {
            return _workingPathsProviderFactory.Create(request.BuilderParams.WindowsPeType).UltraVncExecutablePath;
        }

        /// <summary>
        /// True when the Windows PE image tool (peimg) of the boot CD kit is there to run.
        /// </summary>
        public bool VerifyPeimgSupportCurrentWindowsVersion()
        {
            return _ioFacade.File.Exists(_workingPathsProviderFactory.Create(WindowsPeType.Win10x64).PeimgToolPath);
        }

        public bool VerifyUltraVncExecutableFile(BootCdBuilderRequest request)
        {
            return _ioFacade.File.Exists(GetUltraVncExecutableFilePath(request));
        }

        public void VerifyBuildingIsoParameters(BootCdBuilderParams parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            VerifyOutputFile(parameters.OutputIsoFile, "ISO image");
            VerifyOutputFile(parameters.OutputLogFile, "log");
        }

        public BackgroundJobInfo StartBuildingIso(BootCdBuilderRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            VerifyBuildingIsoParameters(request.BuilderParams);
            VerifyNetworkAdapterConfiguration(request);

            var job = _backgroundJobService.PushJobToStart(request);
            _buildingIsoJobId = job.Id;
            _logger.Info("Boot CD build job '{0}' of '{1}' is queued", job.Id, request.BuilderParams.OutputIsoFile);
            return job.SelectInfo();
        }

        /// <summary>
        /// Each network setting given (none given: the boot CD's machine asks DHCP) must be an IPv4 address.
        /// </summary>
        public void VerifyNetworkAdapterConfiguration(BootCdBuilderRequest request)
        {
            foreach (var address in new[] { request.IpAddress, request.SubnetMask, request.DefaultGateway, request.DnsServer })
            {
                IPAddress parsed;
                if (!string.IsNullOrEmpty(address) && (!IPAddress.TryParse(address, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid IPv4 address.", address));
                }
            }
        }

        private void VerifyOutputFile(string path, string kind)
        {
            if (string.IsNullOrWhiteSpace(path) || !_ioFacade.Path.IsPathRooted(path))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The {0} file to write must be given as a full path.", kind));
            }
        }
    }
}
