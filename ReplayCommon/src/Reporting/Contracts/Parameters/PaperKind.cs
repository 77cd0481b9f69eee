/*
 * Paper sizes for a report; A4, value 0, is the default.
 */
namespace Replay.Reporting.Contracts.Parameters
{
    public enum PaperKind
    {
        A4 = 0,
        Letter = 1,
        Legal = 2,
        A3 = 3,
        Executive = 4
    }
}
