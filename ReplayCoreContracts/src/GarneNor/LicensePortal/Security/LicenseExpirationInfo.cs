using System;

namespace GarneNor.LicensePortal.Security
{
    /// <summary>
    /// How a licence expires: on an absolute date, or after a period from its start.
    /// </summary>
    public class LicenseExpirationInfo
    {
        public bool IsAbsolute { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public TimeSpan? ExpirationPeriod { get; set; }
    }
}
