using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// The name of a disk: its GUID path name, the name shown to the user and its number.
    /// </summary>
    [DataContract(Name = "diskName", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DiskName : IEquatable<DiskName>
    {
        public DiskName()
        {
        }

        public DiskName(string guidName, string name, int number)
        {
            GuidName = guidName;
            Name = name;
            Number = number;
        }

        [DataMember(Name = "guidName")]
        public string GuidName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "number")]
        public int Number { get; set; }

        /// <summary>
        /// Disk names are the same when their GUID names are, ignoring case.
        /// </summary>
        public bool Equals(DiskName other)
        {
            return !ReferenceEquals(other, null) && string.Equals(GuidName, other.GuidName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DiskName);
        }

        public override int GetHashCode()
        {
            return GuidName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(GuidName);
        }

        public override string ToString()
        {
            return Name ?? GuidName;
        }
    }
}
