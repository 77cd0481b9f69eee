/*
 * Reads the ESXi connection timeouts from application settings on every property access, with no
 * caching, so an edited setting applies on the next read.
 */
using System;
using System.Globalization;
using Replay.Common.Contracts.Settings;

namespace Replay.Common.Implementation.Virtualization.ESXi.Configuring
{
    /// <summary>
    /// Connection settings from the application settings "EsxRequestTimeout" and "EsxConnectionLifetime" (time spans,
    /// "hh:mm:ss"); 10 and 20 minutes when a setting is missing or can't be read.
    /// </summary>
    public class EsxConnectionConfigurationService : IEsxConnectionConfigurationService
    {
        public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan DefaultConnectionLifetime = TimeSpan.FromMinutes(20);

        private readonly IApplicationConfigService _applicationConfigService;

        public EsxConnectionConfigurationService(IApplicationConfigService applicationConfigService)
        {
            _applicationConfigService = applicationConfigService;
        }

        public TimeSpan RequestTimeout
        {
            get { return Read("EsxRequestTimeout", DefaultRequestTimeout); }
        }

        public TimeSpan ConnectionLifetime
        {
            get { return Read("EsxConnectionLifetime", DefaultConnectionLifetime); }
        }

        /// <summary>
        /// Falls back to the default when there is no config service, the text is blank or
        /// unparseable, or the span is zero or negative. Parsing uses the invariant culture:
        /// "00:05:00" gives five minutes, but a bare "5" parses as five days.
        /// </summary>
        private TimeSpan Read(string key, TimeSpan defaultValue)
        {
            var text = _applicationConfigService == null ? null : _applicationConfigService.GetValueFromAppSettings(key);
            TimeSpan value;
            if (string.IsNullOrWhiteSpace(text) || !TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value) || value <= TimeSpan.Zero)
            {
                return defaultValue;
            }

            return value;
        }
    }
}
