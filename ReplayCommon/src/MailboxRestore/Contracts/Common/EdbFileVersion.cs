using System;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Common
{
    /// <summary>
    /// The Exchange versions whose database files (.edb) the mailbox restore reads; each "More"
    /// value holds its version and every later one.
    /// </summary>
    [Flags]
    [DataContract(Name = "EdbFileVersion", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Common")]
    public enum EdbFileVersion
    {
        [EnumMember]
        Ex2007 = 1,

        [EnumMember]
        Ex2010 = 2,

        [EnumMember]
        Ex2013 = 4,

        [EnumMember]
        Ex2016 = 8,

        Exchange2016More = Ex2016,

        Exchange2013More = Ex2013 | Exchange2016More,

        Exchange2010More = Ex2010 | Exchange2013More,

        Exchange2007More = Ex2007 | Exchange2010More
    }
}
