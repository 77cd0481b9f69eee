using System.Management;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Short forms of the WMI association queries the Hyper-V code makes.
    /// </summary>
    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// The objects of class <paramref name="relatedClass"/> associated with this one through the association class
        /// <paramref name="relationshipClass"/> (e.g. a Msvm_ComputerSystem's Msvm_VirtualSystemSettingData through Msvm_SettingsDefineState).
        /// </summary>
        public static ManagementObjectCollection GetRelated(this ManagementObject managementObject, string relatedClass, string relationshipClass)
        {
            return managementObject.GetRelated(relatedClass, relationshipClass, null, null, null, null, false, null);
        }
    }
}
