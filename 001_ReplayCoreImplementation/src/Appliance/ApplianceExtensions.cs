/*
 * Converts the contracts-level appliance ModelType enum into the core ApplianceModelType, mapping
 * each of seven named members to the member of the same name and rejecting any other value with an
 * exception.
 */
using System;
using System.Globalization;
using Replay.Common.Contracts.Appliance;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance
{
    /// <summary>
    /// Helper extensions for the Appliance module
    /// </summary>
    public static class ApplianceExtensions
    {
        /// <summary>
        /// Transforms Appliance ModelType Enum used by O3E module, to ApplianceModelType, used by Core
        /// </summary>
        public static ApplianceModelType ToApplianceModelType(this Common.Contracts.Appliance.ModelType modelType)
        {
            // Each member is matched by name, so the result does not depend on the two enums
            // sharing numeric values.
            switch (modelType)
            {
                // An unlicensed appliance is a normal mapped value here, not an error case.
                case Common.Contracts.Appliance.ModelType.UnlicensedAppliance:
                    return ApplianceModelType.UnlicensedAppliance;
                case Common.Contracts.Appliance.ModelType.V2:
                    return ApplianceModelType.V2;
                case Common.Contracts.Appliance.ModelType.V2i:
                    return ApplianceModelType.V2i;
                case Common.Contracts.Appliance.ModelType.V2ie:
                    return ApplianceModelType.V2ie;
                case Common.Contracts.Appliance.ModelType.Vx:
                    return ApplianceModelType.Vx;
                case Common.Contracts.Appliance.ModelType.Vxi:
                    return ApplianceModelType.Vxi;
                case Common.Contracts.Appliance.ModelType.Vxie:
                    return ApplianceModelType.Vxie;
                // Any unlisted value, such as an undefined integer cast to ModelType, throws an
                // ArgumentException that names the modelType parameter; its message is built with
                // the invariant culture.
                default:
                    throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture, "Unexpected appliance model type"), nameof(modelType));
            }
        }
    }
}
