/*
 * Keeps the version as the raw string the data contract carries and parses it on demand. Major,
 * Minor and ToString each cast to System.Version, so all three share the cast's fallback and parse
 * again on every call.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// A product version as the update manifest gives it (text "major.minor.build.revision");
    /// casts to <see cref="Version"/>, where a missing or unreadable text is 0.0.
    /// </summary>
    [DataContract(Name = "productVersion", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProductVersion
    {
        public ProductVersion()
        {
        }

        public ProductVersion(string version)
        {
            Version = version;
        }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        public int Major
        {
            // "10.1.5" gives 10; null or "abc" gives 0.
            get { return ((Version)this).Major; }
        }

        public int Minor
        {
            get { return ((Version)this).Minor; }
        }

        public static explicit operator Version(ProductVersion productVersion)
        {
            Version result;
            // Version.TryParse needs two to four dot-separated numbers, so "10" alone also yields
            // 0.0.
            if (productVersion == null || string.IsNullOrEmpty(productVersion.Version) || !System.Version.TryParse(productVersion.Version, out result))
            {
                return new Version();
            }

            return result;
        }

        public override string ToString()
        {
            // Prints the parsed value, not the raw text: "10.01" prints as "10.1", unreadable text
            // as "0.0".
            return ((Version)this).ToString();
        }
    }
}
