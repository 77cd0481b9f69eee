// Part of the stand-in for the Windows BCD stores (see BootConfigurationService): an object and its elements, in memory.
namespace Replay.Common.Implementation.WmiApi.BootConfiguration
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.WmiApi.BootConfiguration;

    /// <summary>
    /// An object of a boot configuration store, holding its elements in memory by numeric element
    /// type.
    /// </summary>
    public class BcdObject : IBcdObject
    {
        /// <summary>
        /// Every setter writes to this one map, so setting any element replaces whatever value, of
        /// any kind, the same type held.
        /// </summary>
        private readonly Dictionary<uint, object> _elements = new Dictionary<uint, object>();

        public BcdObject(string id, BcdObjectType objectType)
        {
            Id = id;
            ObjectType = objectType;
        }

        public string Id { get; private set; }

        public BcdObjectType ObjectType { get; private set; }

        public object GetElement(uint elementType)
        {
            object value;
            // Absent elements read as null.
            return _elements.TryGetValue(elementType, out value) ? value : null;
        }

        public void SetString(StringElementType elementType, string value)
        {
            _elements[(uint)elementType] = value;
        }

        public void SetInteger(IntegerElementType elementType, ulong value)
        {
            _elements[(uint)elementType] = value;
        }

        public void SetBoolean(BooleanElementType elementType, bool value)
        {
            _elements[(uint)elementType] = value;
        }

        public void SetPartitionDevice(DeviceElementType elementType, BcdDeviceType deviceType, string additionalOptions, string path)
        {
            // Stored as a string array of device type name, options and path, in that order.
            _elements[(uint)elementType] = new[] { deviceType.ToString(), additionalOptions, path };
        }

        public void SetFileDevice(DeviceElementType elementType, BcdDeviceType deviceType, string path, string additionalOptions, BcdDeviceType parentDeviceType, string parentAdditionalOptions, string parentPath)
        {
            // Six strings: the device type, path and options, then the parent device's type,
            // options and path.
            _elements[(uint)elementType] = new[] { deviceType.ToString(), path, additionalOptions, parentDeviceType.ToString(), parentAdditionalOptions, parentPath };
        }

        public void SetObjectList(ObjectListElementType elementType, string[] objectIds)
        {
            // The ids are copied, so later changes to the caller's array don't reach the store.
            _elements[(uint)elementType] = new BcdObjectListElement((string[])objectIds.Clone());
        }

        public IBcdObjectListElement GetObjectList(ObjectListElementType elementType)
        {
            // Null when the element is missing or holds a value of another kind.
            return GetElement((uint)elementType) as IBcdObjectListElement;
        }

        public bool IsElementExists(uint elementType)
        {
            return _elements.ContainsKey(elementType);
        }
    }
}
