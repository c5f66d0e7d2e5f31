using System;

namespace GalraNo.Faxing.FaxInterface
{
    /// <summary>
    /// Summary description for GenerateNumber.
    /// </summary>
    public class GenerateNumber
    {
        private static long MostRecentValue;

        public static int GenerateNumericIDValue()
        {
            // Guarantee uniqueness of IDs
            DateTime d2006 = new DateTime(2006, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            long lVal = 0;

            // Spins until the clock moves past the last value handed out, so two calls in the same
            // second block for up to a second.
            do
            {
                TimeSpan diff = DateTime.UtcNow.Subtract(d2006);
                // There are 10,000,000 ticks in a second, so this counts whole seconds since 1 Jan
                // 2006, in UTC, which does not move back when daylight saving time ends.
                lVal = diff.Ticks / TimeSpan.TicksPerSecond; // Seconds Since 2006
            } while (MostRecentValue >= lVal);
            // MostRecentValue is not locked, so two threads can get the same value.
            MostRecentValue = lVal;

            // Returns seconds since 1/1/06 up to a billion or so.
            return (Int32)lVal;
        }
    }
}
