namespace Replay.Core.Implementation.Licensing
{
    /// <summary>
    /// The kind of licence the Core holds, as a licence check reports it: a phone-home licence, a
    /// capacity licence, and the expiration terms of its key.
    /// </summary>
    public class LicenseKeyDescription
    {
        public bool IsPhoneHomeKey { get; set; }

        public bool IsCapacityLicense { get; set; }

        public LicenseKeyTerms LicenseKey { get; set; }
    }
}
