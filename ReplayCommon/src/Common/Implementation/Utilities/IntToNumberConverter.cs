using System.Globalization;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Writes a count as an English ordinal number (1st, 2nd, 3rd, 4th, 11th, 21st, ...), as job
    /// and event texts name a retry.
    /// </summary>
    public static class IntToNumberConverter
    {
        public static string Convert(int number)
        {
            var text = number.ToString(CultureInfo.InvariantCulture);
            var lastTwo = System.Math.Abs(number) % 100;
            if (lastTwo >= 11 && lastTwo <= 13)
            {
                return text + "th";
            }

            switch (lastTwo % 10)
            {
                case 1:
                    return text + "st";
                case 2:
                    return text + "nd";
                case 3:
                    return text + "rd";
                default:
                    return text + "th";
            }
        }
    }
}
