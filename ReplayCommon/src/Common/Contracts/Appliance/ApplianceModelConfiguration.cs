/*
 * Reports which appliance model this process runs as, and the features tied to that model, from
 * the application settings. The model type is parsed once, case-insensitively, and cached. The
 * server names and disk counts are read from the settings on every access. A missing, unparsable
 * or unreadable model setting yields UnlicensedAppliance, which counts as not an appliance.
 */
using System;
using System.Configuration;

namespace Replay.Common.Contracts.Appliance
{
    /// <summary>
    /// The appliance model this Core runs on, read once from the application settings ("ApplianceModelType",
    /// "ApplianceServerModelName", "ApplianceBaseServerModelName", "ApplianceInternalEnclosureDisksCount",
    /// "ApplianceExternalEnclosureDisksCount"). A Core without a model set is not an appliance.
    /// </summary>
    public static class ApplianceModelConfiguration
    {
        /// <summary>
        /// Lazy runs ReadModelType on first access and keeps the result; in its default mode only
        /// one thread runs it.
        /// </summary>
        private static readonly Lazy<ModelType> _modelType = new Lazy<ModelType>(ReadModelType);

        public static ModelType ModelType
        {
            get { return _modelType.Value; }
        }

        public static bool IsAppliance
        {
            get { return ModelType != ModelType.UnlicensedAppliance; }
        }

        public static bool IsVirtualAppliance
        {
            get
            {
                switch (ModelType)
                {
                    // Only these models count as virtual; every other model except
                    // UnlicensedAppliance counts as physical.
                    case ModelType.Vx:
                    case ModelType.Vxi:
                    case ModelType.Vxie:
                    case ModelType.VX2000:
                    case ModelType.VX4000:
                    case ModelType.VX6000:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public static bool IsPhysicalAppliance
        {
            get { return IsAppliance && !IsVirtualAppliance; }
        }

        public static bool IsBmrEnabled
        {
            get { return IsPhysicalAppliance; }
        }

        public static bool IsProvisioningEnabled
        {
            get { return IsAppliance; }
        }

        public static bool IsVirtualMachineManagementEnabled
        {
            get { return IsPhysicalAppliance; }
        }

        public static string ServerModelName
        {
            get { return ReadSetting("ApplianceServerModelName") ?? string.Empty; }
        }

        public static string BaseServerModelName
        {
            // With no base name set, it falls back to the server model name, and from there to an
            // empty string.
            get { return ReadSetting("ApplianceBaseServerModelName") ?? ServerModelName; }
        }

        public static int InternalEnclosureDisksCount
        {
            get { return ReadCount("ApplianceInternalEnclosureDisksCount"); }
        }

        public static int ExternalEnclosureDisksCount
        {
            get { return ReadCount("ApplianceExternalEnclosureDisksCount"); }
        }

        private static ModelType ReadModelType()
        {
            ModelType modelType;
            var value = ReadSetting("ApplianceModelType");
            // Enum.TryParse also accepts a number, which becomes that underlying value even when
            // no named model has it.
            return !string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out modelType) ? modelType : ModelType.UnlicensedAppliance;
        }

        private static int ReadCount(string name)
        {
            int count;
            // A missing or non-numeric setting gives 0, since int.TryParse fails on null.
            return int.TryParse(ReadSetting(name), out count) ? count : 0;
        }

        private static string ReadSetting(string name)
        {
            try
            {
                return ConfigurationManager.AppSettings[name];
            }
            catch (ConfigurationErrorsException)
            {
                return null;
            }
        }
    }
}
