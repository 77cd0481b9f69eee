/*
 * ESX(i) CPU settings check. It connects to vCenter, sets the virtual CPU limit from the server's
 * major.minor version and runs the shared base checks. It then rejects settings whose total cores
 * exceed the CPU threads of all host systems combined, logging the failure and throwing
 * ArgumentException.
 */
using System;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.VSphere;
using Replay.Logging;
namespace Replay.Core.Implementation.Export.Validation.ExportingCpuSettings
{
	public class VmwareEsxExportingAgentCpuSettingsValidation : ExportingAgentCpuSettingsValidatorBase
	{
		/// <summary>
		/// Class logger, assigned once in the static constructor.
		/// </summary>
		private static readonly ILogger _logger;
		private VmwareEsxVirtualMachineLocation _location;
		private IVSphereService _vsphereService;
		public VmwareEsxExportingAgentCpuSettingsValidation(AgentExportConfiguration agentExportConfiguration, VmwareEsxVirtualMachineLocation location, IVSphereService vsphereService) : base(agentExportConfiguration)
		{
			_location = location;
			_vsphereService = vsphereService;
		}
		public override void Validate()
		{
			IEsxServerInternal esxServer = _vsphereService.GetEsxServer(_location.VcenterHost, _location.VcenterPort, _location.UserName, _location.Password) as IEsxServerInternal;
			// The key is "major.minor", so version 5.1 gives 64. Any version not listed leaves
			// MaxVirtualCpuCount as it was.
			switch (esxServer.EsxServerVersion.Major.ToString(CultureInfo.CurrentCulture) + "." + esxServer.EsxServerVersion.Minor.ToString(CultureInfo.CurrentCulture))
			{
			case "4.1":
			case "4.0":
				MaxVirtualCpuCount = 8u;
				break;
			case "5.0":
				MaxVirtualCpuCount = 32u;
				break;
			case "5.5":
			case "5.1":
				MaxVirtualCpuCount = 64u;
				break;
			case "6.5":
			case "6.0":
				MaxVirtualCpuCount = 128u;
				break;
			}
			base.Validate();
			// Threads are summed over every host system of the server. Example: hosts with 16 and
			// 8 threads give 24, so 4 CPUs × 8 cores = 32 fails while 2 × 8 = 16 passes.
			int availableCpuThreads = esxServer.HostSystems.Aggregate(0, (int current, HostSystemInfo hostSystem) => current + hostSystem.ServerCpuInfo.numCpuThreads);
			if ((long)(CpuCount * CoresPerCpu) > availableCpuThreads)
			{
				_logger.Error("Invalid virtual machine CPUs settings.  The overall amount of CPUs and cores per CPUs of the exported machine must not be more than amount of CPUs and cores per CPUs on the ESX(i) server.");
				throw new ArgumentException(ExportLocalization.InvalidCpuSettingsForESXExport);
			}
		}
		static VmwareEsxExportingAgentCpuSettingsValidation()
		{
			_logger = LoggerFactory.Instance.GetCurrentClassLogger();
		}
	}
}
