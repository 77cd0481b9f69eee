using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    /// <summary>
    /// The cores whose jobs the job history database holds: id and name.
    /// </summary>
    [CollectionDataContract(Namespace = "http://replay.com/reporting", ItemName = "Core", KeyName = "Id", ValueName = "Name")]
    public class DatabaseCoresIdentityDictionary : Dictionary<Guid, string>
    {
        public DatabaseCoresIdentityDictionary()
        {
        }

        public DatabaseCoresIdentityDictionary(IDictionary<Guid, string> dictionary)
            : base(dictionary)
        {
        }
    }
}
