/*
 * Wraps a given SQL interaction helper in a new attach helper whose Dispose leaves that helper,
 * and its connection, to the caller.
 */
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Sql
{
    public class DatabaseAttachabilityCheckHelperFactory : IDatabaseAttachabilityCheckHelperFactory
    {
        public IDatabaseAttachabilityCheckHelper Create(ISqlInteractionHelper sqlInteractionHelper)
        {
            return new DatabaseAttachabilityCheckHelper(sqlInteractionHelper);
        }
    }
}
