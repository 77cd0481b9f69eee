/*
 * Gives the two sort directions; the default value zero is Ascending.
 */
namespace Replay.Core.Implementation.Storage
{
    public enum OrderByDirection
    {
        Ascending = 0,
        Descending = 1
    }
}
