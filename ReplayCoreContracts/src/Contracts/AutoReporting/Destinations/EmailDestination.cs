/*
 * Email recipients for a report in To, CC and Bcc lists, each created empty on first read, so
 * callers can add to them without a null check.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.AutoReporting.Destinations
{
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    public class EmailDestination
    {
        private StringCollection _to;
        private StringCollection _cc;
        private StringCollection _bcc;

        [DataMember]
        public StringCollection To
        {
            // The lazy creation also covers deserialization, which skips constructors and can
            // leave a field unset; assigning null only means the next read returns a fresh empty
            // list.
            get { return _to ?? (_to = new StringCollection()); }
            set { _to = value; }
        }

        [DataMember]
        public StringCollection CC
        {
            get { return _cc ?? (_cc = new StringCollection()); }
            set { _cc = value; }
        }

        [DataMember]
        public StringCollection Bcc
        {
            get { return _bcc ?? (_bcc = new StringCollection()); }
            set { _bcc = value; }
        }
    }
}
