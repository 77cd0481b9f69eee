/*
 * Page orientation of a report; Portrait, value 0, is the default.
 */
namespace Replay.Reporting.Contracts.Parameters
{
    public enum PageOrientation
    {
        Portrait = 0,
        Landscape = 1
    }
}
