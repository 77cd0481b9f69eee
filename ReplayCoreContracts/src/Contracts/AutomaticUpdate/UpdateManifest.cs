using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// What the update server offers: the version, its package (link and SHA-256 hash), its release
    /// notes, the appliance models it supports, and an international build for other cultures. The
    /// getters taking a culture answer from the international build when it supports that culture.
    /// An empty manifest has version 0.0.
    /// </summary>
    [DataContract(Name = "updateManifest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateManifest
    {
        [DataMember(Name = "version")]
        public ProductVersion Version { get; set; }

        [DataMember(Name = "downloadLink")]
        public string DownloadLink { get; set; }

        [DataMember(Name = "sha256Hash")]
        public string Sha256Hash { get; set; }

        [DataMember(Name = "releaseNotesLink")]
        public string ReleaseNotesLink { get; set; }

        [DataMember(Name = "skipFixedDefectsManifest")]
        public bool SkipFixedDefectsManifest { get; set; }

        [DataMember(Name = "supportedApplianceModels")]
        public Collection<string> SupportedApplianceModels { get; set; }

        [DataMember(Name = "manifestInternational")]
        public UpdateManifestInternational ManifestInternational { get; set; }

        /// <summary>
        /// The version of the Core installed here (the version of the Core's assemblies).
        /// </summary>
        public static Version GetInstalledVersion()
        {
            return typeof(UpdateManifest).Assembly.GetName().Version;
        }

        public bool HasInternationalSupportForCulture(CultureInfo culture)
        {
            return ManifestInternational != null
                   && ManifestInternational.SupportedCultures != null
                   && culture != null
                   && ManifestInternational.SupportedCultures.Any(c => string.Equals(c, culture.Name, StringComparison.OrdinalIgnoreCase)
                                                                      || string.Equals(c, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
        }

        public ProductVersion GetVersion(CultureInfo culture)
        {
            var version = UseInternational(culture) ? ManifestInternational.Version : Version;
            return version ?? new ProductVersion();
        }

        public string GetDownloadLink(CultureInfo culture)
        {
            return UseInternational(culture) ? ManifestInternational.DownloadLink : DownloadLink;
        }

        public string GetSha256Hash(CultureInfo culture)
        {
            return UseInternational(culture) ? ManifestInternational.Sha256Hash : Sha256Hash;
        }

        public string GetReleaseNotesLink(CultureInfo culture)
        {
            return UseInternational(culture) ? ManifestInternational.ReleaseNotesLink : ReleaseNotesLink;
        }

        private bool UseInternational(CultureInfo culture)
        {
            return culture != null && culture.LCID != 1033 && HasInternationalSupportForCulture(culture);
        }
    }
}
