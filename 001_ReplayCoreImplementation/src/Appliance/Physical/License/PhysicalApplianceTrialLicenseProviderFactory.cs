using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Appliance.Physical.StorageMetadata;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Implementation.Appliance.License;
using Replay.Logging;
using System;
using System.Globalization;

namespace Replay.Core.Implementation.Appliance.Physical.License
{
	/// <summary>
	/// Exposes factory methods for retrieving information about embedded licenses.
	/// </summary>
	public sealed class PhysicalApplianceTrialLicenseProviderFactory : IApplianceTrialLicenseProviderFactory
	{
		/// <summary>
		/// Only the Brimstone and KingCobra providers receive this service; BoomSlang receives only
		/// this one.
		/// </summary>
		private readonly IPhysicalApplianceMetadataService _physicalApplianceMetadataService;
		/// <summary>
		/// Passed on to the Brimstone and KingCobra providers.
		/// </summary>
		private readonly ICommonMetadataService _commonMetadataService;
		private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the <see cref="PhysicalApplianceTrialLicenseProviderFactory"/> class.
		/// </summary>
		/// <param name="physicalApplianceMetadataService">A reference to the <see cref="IPhysicalApplianceMetadataService"/> instance.</param>
		/// <param name="commonMetadataService">A reference to the <see cref="ICommonMetadataService"/> instance.</param>
		public PhysicalApplianceTrialLicenseProviderFactory(
			IPhysicalApplianceMetadataService physicalApplianceMetadataService,
			ICommonMetadataService commonMetadataService
		)
		{
			_physicalApplianceMetadataService = physicalApplianceMetadataService;
			_commonMetadataService = commonMetadataService;
		}

		/// <summary>
		/// Initializes and returns an instance of the class that provides product activation trial licenses for the
		/// current Appliance model.
		/// </summary>
		/// <returns>A reference to the <see cref="IApplianceTrialLicenseProvider"/> instance.</returns>
		public IApplianceTrialLicenseProvider GetApplianceTrialLicenseProvider()
		{
			// The model check below is meaningful only on an appliance, so every other host is
			// rejected before any provider is built.
			if (ApplianceModelConfiguration.IsAppliance == false)
			{
				throw new InvalidOperationException(ApplianceLocalization.NoTrialLicenseAvailableNotRunningOnAppliance);
			}

			// Each model has its own provider. Copperhead and Javelin need no metadata services,
			// so their licence does not depend on the installed hardware.
			switch (ApplianceModelConfiguration.ModelType)
			{
				case ModelType.Brimstone:
					return new BrimstoneTrialLicenseProvider(_physicalApplianceMetadataService, _commonMetadataService);
				case ModelType.Copperhead:
					return new CopperheadTrialLicenseProvider();
				case ModelType.Javelin:
					return new JavelinTrialLicenseProvider();
				case ModelType.KingCobra:
					return new KingCobraTrialLicenseProvider(_physicalApplianceMetadataService, _commonMetadataService);
				case ModelType.BoomSlang:
					return new BoomSlangTrialLicenseProvider(_physicalApplianceMetadataService);
			}

			// The model is logged here in invariant culture so the log entry reads the same on
			// every locale. The exception carries only the localized message.
			_logger.Debug(string.Format(CultureInfo.InvariantCulture, "Trial license cannot be generated: this appliance type is not supported: {0}", ApplianceModelConfiguration.ModelType));
			// A model with no case above ends here rather than getting a default licence. Adding a
			// model means adding a case.
			throw new InvalidOperationException(ApplianceLocalization.NoTrialLicenseAvailableApplianceModelNotSupported);
		}
	}
}
