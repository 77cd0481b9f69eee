/*
 * Reports core feature flags and appliance model data. The O3E flag is read lazily from the
 * application's appSettings on first access and cached for the life of the instance. The appliance
 * members forward to ApplianceModelConfiguration on every call.
 */
namespace Replay.Core.Implementation.Metadata
{
    using System.Configuration;

    using Replay.Common.Contracts.Appliance;
    using Replay.Common.Contracts.Metadata;
    using Replay.Core.Implementation.Appliance;

    public class CoreFeaturesProvider : ICoreFeaturesProvider
    {
        private const string EnableO3EOptionName = "enableO3E";

        /// <summary>
        /// Null until the first read of IsO3EEnabled, then holds the parsed result.
        /// </summary>
        private bool? _isO3EEnabled;

        public bool IsO3EEnabled
        {
            get
            {
                if (!_isO3EEnabled.HasValue)
                {
                    bool actualValue;
                    // bool.TryParse ignores case, so "true" and "True" both enable the flag. A
                    // missing or unparsable setting gives false.
                    this._isO3EEnabled = bool.TryParse(
                        ConfigurationManager.AppSettings.Get(CoreFeaturesProvider.EnableO3EOptionName),
                        out actualValue) && actualValue;
                }
                return _isO3EEnabled.Value;
            }
        }

        public string ServerModelName => ApplianceModelConfiguration.ServerModelName;

        public string BaseServerModelName => ApplianceModelConfiguration.BaseServerModelName;

        public bool IsAppliance => ApplianceModelConfiguration.IsAppliance;

        public ApplianceModelType ApplianceModel => ApplianceModelConfiguration.ModelType.ToApplianceModelType();
    }
}
