/*
 * Turns publish settings XML into management certificate configurations. Every PublishProfile
 * element in the document is read according to its SchemaVersion attribute, and a missing
 * attribute means 1.0. A 1.0 profile yields one certificate from its own ManagementCertificate
 * attribute. That certificate takes its subscription from the first Subscription element below the
 * profile. A 2.0 profile yields one certificate for each Subscription element, each carrying its
 * own certificate and URL. Any other version throws, and the results of all profiles are merged
 * into one collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Replay.Core.Contracts.Cloud.Deployment.Certificate;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
  public static class PublishSettingsFileParser
  {
    private const string Subscription = "Subscription";

    private static readonly Version VersionOne = new Version(1, 0);

    private static readonly Version VersionTwo = new Version(2, 0);

    private const string SubscriptionId = "Id";

    private const string SubscriptionName = "Name";

    private const string ServiceManagementUrl = "ServiceManagementUrl";

    private const string ManagementCertificate = "ManagementCertificate";

    private const string PublishProfile = "PublishProfile";

    private const string ShemaVersion = "SchemaVersion";

    private const string Url = "Url";

    public static ManagementCertificateCollection Parse(string content)
    {
      var certificateConfigurations =
        XDocument.Parse(content).Descendants(PublishProfile).SelectMany(ExtractManagementCertificates).ToList();
      return new ManagementCertificateCollection(certificateConfigurations);
    }

    private static IEnumerable<ManagementCertificateConfiguration> ExtractManagementCertificates(
      XElement publishProfile)
    {
      var version = GetSchemaVersion(publishProfile);
      if (version == VersionOne)
      {
        return new[] { ExtractManagementCertificate10(publishProfile) };
      }

      if (version == VersionTwo)
      {
        return ExtractManagementCertificates20(publishProfile);
      }

      throw new InvalidOperationException("Publish settings file has unrecognized schema and cannot be loaded");
    }

    private static Version GetSchemaVersion(XElement chinaProfile)
    {
      var element = GetElementByName(chinaProfile, ShemaVersion);
      if (element == null)
      {
        return new Version(1, 0);
      }

      // The Version comparison is exact. "2.0" matches VersionTwo. "2.0.0" parses but has a build
      // part, so it is unrecognized. "2" has no minor part, so Version.Parse throws.
      return Version.Parse(element);
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "As designed.")]
    private static ManagementCertificateConfiguration ExtractManagementCertificate10(
      XElement
        publishProfile)
    {
      var certificate = GetElementByName(publishProfile, ManagementCertificate);
      // The X509Certificate2 is built only to read serial, thumbprint and validity dates. Data
      // keeps the original Base64 text, not the decoded bytes.
      var data = Convert.FromBase64String(certificate);
      var x509Certificate2 = new X509Certificate2(data);

      // Only the first Subscription is used in a 1.0 profile. Without one, the lookups below
      // receive null and throw.
      var subscription = publishProfile.Descendants(Subscription).FirstOrDefault();
      var result = new ManagementCertificateConfiguration
      {
        Data = certificate, Serial = x509Certificate2.SerialNumber, Thumbprint = x509Certificate2.Thumbprint,
        ExpireDate = x509Certificate2.NotAfter, StartDate = x509Certificate2.NotBefore,
        SubscriptionId = Guid.Parse(GetElementByName(subscription, SubscriptionId)),
        SubscriptionName = GetElementByName(subscription, SubscriptionName),
        ServiceManagementUrl = GetElementByName(publishProfile, Url)
      };      
      return result;
    }

    private static IEnumerable<ManagementCertificateConfiguration> ExtractManagementCertificates20(
      XContainer publishProfile)
    {
      var managementCertificates =
        publishProfile.Descendants(Subscription).Select(ToManagementCertificate).ToList();
      return managementCertificates;
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "As designed.")]
    private static ManagementCertificateConfiguration ToManagementCertificate(
      XElement element)
    {
      var certificate = GetElementByName(element, ManagementCertificate);
      var data = Convert.FromBase64String(certificate);
      var x509Certificate2 = new X509Certificate2(data);
      var result = new ManagementCertificateConfiguration
      {
        Data = certificate, Serial = x509Certificate2.SerialNumber, Thumbprint = x509Certificate2.Thumbprint,
        ExpireDate = x509Certificate2.NotAfter, StartDate = x509Certificate2.NotBefore,
        SubscriptionId = Guid.Parse(GetElementByName(element, SubscriptionId)),
        SubscriptionName = GetElementByName(element, SubscriptionName),
        ServiceManagementUrl = GetElementByName(element, ServiceManagementUrl)
      };
      return result;
    }

    private static string GetElementByName(XElement element, string name)
    {
      // Reads an attribute despite the name, and returns null when it is absent.
      // Convert.FromBase64String and Guid.Parse then throw on that null.
      return (string)element.Attribute(name);
    }
  }
}
