namespace Replay.Common.Contracts.Sql
{
    public interface IDatabaseAttachabilityCheckHelperFactory
    {
        /// <summary>
        /// A helper that works through the connection given; disposing it does not close the connection.
        /// </summary>
        IDatabaseAttachabilityCheckHelper Create(ISqlInteractionHelper sqlInteractionHelper);
    }
}
