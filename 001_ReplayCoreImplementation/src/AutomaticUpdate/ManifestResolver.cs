using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using Replay.Core.Contracts.AutomaticUpdate;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    /// <summary>
    /// Reads the update manifest and the fixed-issues list from the update server. The server is the
    /// address in the application setting "AutoUpdateServerUri"; the manifest is
    /// "manifest.xml?version=x", the fixed issues "fixedissues.xml" (or "fixedissues-international.xml").
    /// Without that setting no update server is known and every request fails.
    /// </summary>
    public class ManifestResolver : IManifestResolver
    {
        public const string UpdateServerUriSettingName = "AutoUpdateServerUri";

        public UpdateManifest GetManifest(Version currentVersion)
        {
            var uri = new Uri(GetServerUri(), string.Format(CultureInfo.InvariantCulture, "manifest.xml?version={0}", currentVersion));
            return Download<UpdateManifest>(uri);
        }

        public UpdateFixedIssues GetUpdateFixes(Version currentVersion, bool isInternational)
        {
            var uri = new Uri(GetServerUri(), string.Format(CultureInfo.InvariantCulture, "{0}?version={1}", isInternational ? "fixedissues-international.xml" : "fixedissues.xml", currentVersion));
            return Download<UpdateFixedIssues>(uri);
        }

        private static Uri GetServerUri()
        {
            var setting = ConfigurationManager.AppSettings[UpdateServerUriSettingName];
            Uri uri;
            if (string.IsNullOrWhiteSpace(setting) || !Uri.TryCreate(setting.EndsWith("/", StringComparison.Ordinal) ? setting : setting + "/", UriKind.Absolute, out uri))
            {
                throw new AutoUpdateException("No update server is configured.");
            }

            return uri;
        }

        private static T Download<T>(Uri uri)
        {
            using (var client = new WebClient())
            using (var stream = new MemoryStream(client.DownloadData(uri)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
