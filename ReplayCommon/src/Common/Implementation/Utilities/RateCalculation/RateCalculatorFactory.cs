/*
 * Creates each rate calculator with the current UTC time as its start.
 */
namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    public sealed class RateCalculatorFactory : IRateCalculatorFactory
    {
        public IRateCalculator CreateRateCalculator()
        {
            return new RateCalculator(System.DateTime.UtcNow);
        }
    }
}
