/*
 * Lets callers get a new IRateCalculator without naming its implementation.
 */
namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    public interface IRateCalculatorFactory
    {
        IRateCalculator CreateRateCalculator();
    }
}
