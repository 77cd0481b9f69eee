using System.Runtime.Serialization;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement
{
    /// <summary>
    /// The boot CD images the Core has built: each ISO file with its build log and Windows PE type.
    /// </summary>
    [DataContract(Name = "isoDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IsoDatabase
    {
        public IsoDatabase()
        {
            Entries = new IsoEntriesCollection();
        }

        [DataMember(Name = "entries")]
        public IsoEntriesCollection Entries { get; set; }
    }
}
