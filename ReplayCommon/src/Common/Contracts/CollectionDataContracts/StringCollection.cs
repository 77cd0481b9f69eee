/*
 * Provides a list of strings that serializes each item as a "String" element; the second
 * constructor copies the given sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.CollectionDataContracts
{
    [CollectionDataContract(Namespace = "http://replay.com/common", ItemName = "String")]
    public class StringCollection : List<string>
    {
        public StringCollection()
        {
        }

        public StringCollection(IEnumerable<string> collection)
            : base(collection)
        {
        }
    }
}
