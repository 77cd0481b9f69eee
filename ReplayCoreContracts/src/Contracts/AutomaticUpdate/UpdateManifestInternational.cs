using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// The international (localized) build of an update: the cultures it supports and its own
    /// version, package and hash.
    /// </summary>
    [DataContract(Name = "updateManifestInternational", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UpdateManifestInternational
    {
        [DataMember(Name = "version")]
        public ProductVersion Version { get; set; }

        [DataMember(Name = "downloadLink")]
        public string DownloadLink { get; set; }

        [DataMember(Name = "sha256Hash")]
        public string Sha256Hash { get; set; }

        [DataMember(Name = "releaseNotesLink")]
        public string ReleaseNotesLink { get; set; }

        [DataMember(Name = "supportedCultures")]
        public Collection<string> SupportedCultures { get; set; }

        [DataMember(Name = "skipFixedDefectsManifest")]
        public bool SkipFixedDefectsManifest { get; set; }
    }
}
