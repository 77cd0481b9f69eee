using System;
using System.Xml.Serialization;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;

namespace Replay.Common.Contracts.Appliance.Physical.ModelsMetadata.XmlContracts
{
    /// <summary>
    /// A disk group of an appliance model's metadata file: its name (WINBCK, BMR, REPO, VM), the label of its volume,
    /// its size in GB (none: all that is left), its RAID level (such as "Raid6") and its partition style.
    /// </summary>
    [XmlType("DiskGroup")]
    public class DiskGroup
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Label")]
        public string Label { get; set; }

        [XmlIgnore]
        public int? Size { get; set; }

        [XmlAttribute("Size")]
        public string SizeText
        {
            get { return Size.HasValue ? Size.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null; }
            set { Size = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
        }

        [XmlAttribute("Raid")]
        public string Raid { get; set; }

        [XmlAttribute("PartitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        /// <summary>
        /// The RAID level the group names; a missing or unknown one is <see cref="RaidType.Unknown"/>.
        /// </summary>
        public RaidType GetRaidType()
        {
            RaidType raidType;
            return !string.IsNullOrEmpty(Raid) && Enum.TryParse(Raid.Replace(" ", string.Empty), true, out raidType) ? raidType : RaidType.Unknown;
        }
    }
}
