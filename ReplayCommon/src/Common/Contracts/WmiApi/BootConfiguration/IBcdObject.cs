namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// An object of a boot configuration data store and its elements.
    /// </summary>
    public interface IBcdObject
    {
        /// <summary>
        /// The identifier of the object, a GUID in braces.
        /// </summary>
        string Id { get; }

        BcdObjectType ObjectType { get; }

        void SetString(StringElementType elementType, string value);

        void SetInteger(IntegerElementType elementType, ulong value);

        void SetBoolean(BooleanElementType elementType, bool value);

        /// <summary>
        /// Sets a device element that names a partition (or the boot device).
        /// </summary>
        void SetPartitionDevice(DeviceElementType elementType, BcdDeviceType deviceType, string additionalOptions, string path);

        /// <summary>
        /// Sets a device element that names a file (a ramdisk image) on a parent device.
        /// </summary>
        void SetFileDevice(DeviceElementType elementType, BcdDeviceType deviceType, string path, string additionalOptions, BcdDeviceType parentDeviceType, string parentAdditionalOptions, string parentPath);

        void SetObjectList(ObjectListElementType elementType, string[] objectIds);

        IBcdObjectListElement GetObjectList(ObjectListElementType elementType);

        bool IsElementExists(uint elementType);
    }
}
