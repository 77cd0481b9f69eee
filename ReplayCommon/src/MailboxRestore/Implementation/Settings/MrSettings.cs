/*
 * Reads the restore server timeouts and the binaries folder from appSettings in the constructor;
 * calling LoadSettings again reassigns them. A missing, blank or unparsable value falls back to
 * its default rather than failing.
 */
using System;
using System.Configuration;
using System.Globalization;
using MailboxRestore.Contracts.Settings;

namespace MailboxRestore.Implementation.Settings
{
    /// <summary>
    /// The mailbox restore settings, read from the program's application settings (MailboxRestore.* keys), with
    /// defaults for those not given.
    /// </summary>
    public class MrSettings : IMrSettings
    {
        private static readonly TimeSpan DefaultStartTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan DefaultCallTimeout = TimeSpan.FromMinutes(30);

        public MrSettings()
        {
            LoadSettings();
        }

        public TimeSpan RestoreServerStartTimeout { get; private set; }

        public TimeSpan RestoreServerCallTimeout { get; private set; }

        public string BinariesPath { get; private set; }

        public void LoadSettings()
        {
            RestoreServerStartTimeout = ReadTimeSpan("MailboxRestore.RestoreServerStartTimeout", DefaultStartTimeout);
            RestoreServerCallTimeout = ReadTimeSpan("MailboxRestore.RestoreServerCallTimeout", DefaultCallTimeout);
            string binariesPath = ConfigurationManager.AppSettings["MailboxRestore.BinariesPath"];
            // A blank value falls back to the application base directory, under which
            // StartRestoreServer looks for the server executable.
            BinariesPath = string.IsNullOrWhiteSpace(binariesPath) ? AppDomain.CurrentDomain.BaseDirectory : binariesPath;
        }

        private static TimeSpan ReadTimeSpan(string key, TimeSpan defaultValue)
        {
            TimeSpan value;
            string text = ConfigurationManager.AppSettings[key];
            // Parsed with the invariant culture: '00:05:00' is five minutes, but a bare '5' parses
            // as five days, and 'abc' yields the default.
            return !string.IsNullOrWhiteSpace(text) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
