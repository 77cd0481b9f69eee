/*
 * Names SQL Server versions by number, each with several aliases that share its value; only
 * members marked EnumMember belong to the data contract, so the unmarked aliases are equal in code
 * but are not contract members.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The version of a SQL Server installation; each version goes by several names.
    /// </summary>
    [DataContract(Name = "sqlServerVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum SqlServerVersion
    {
        /// <summary>
        /// Zero is both Unknown and Undefined, so a field left at its default reads as either.
        /// </summary>
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Undefined = Unknown,

        /// <summary>
        /// NotInstalled is 1, set apart from the version numbers, which start at 90.
        /// </summary>
        [EnumMember]
        NotInstalled = 1,

        [EnumMember]
        Sql2005 = 90,
        SQL2005 = Sql2005,
        MSSql2005 = Sql2005,
        SqlServer2005 = Sql2005,

        [EnumMember]
        Sql2008 = 100,
        SQL2008 = Sql2008,
        MSSql2008 = Sql2008,
        SqlServer2008 = Sql2008,

        /// <summary>
        /// 2008 R2 sits at 105, between 100 and 110, so ordering by value still follows release
        /// order.
        /// </summary>
        [EnumMember]
        Sql2008R2 = 105,
        SQL2008R2 = Sql2008R2,
        MSSql2008R2 = Sql2008R2,
        SqlServer2008R2 = Sql2008R2,

        [EnumMember]
        Sql2012 = 110,
        SQL2012 = Sql2012,
        MSSql2012 = Sql2012,
        SqlServer2012 = Sql2012,

        [EnumMember]
        Sql2014 = 120,
        SQL2014 = Sql2014,
        MSSql2014 = Sql2014,
        SqlServer2014 = Sql2014,

        [EnumMember]
        Sql2016 = 130,
        SQL2016 = Sql2016,
        MSSql2016 = Sql2016,
        SqlServer2016 = Sql2016,

        [EnumMember]
        Sql2017 = 140,
        SQL2017 = Sql2017,
        MSSql2017 = Sql2017,
        SqlServer2017 = Sql2017
    }
}
