/*
 * Lists the kinds of server a connection serves; None is zero and so the default value.
 */
namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public enum O3EServerType
    {
        None,
        Ost,
        O3E,
        Replication
    }
}
