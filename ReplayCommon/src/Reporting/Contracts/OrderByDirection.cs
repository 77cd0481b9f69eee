namespace Replay.Reporting.Contracts
{
    public enum OrderByDirection
    {
        Ascending = 0,
        Descending = 1
    }
}
