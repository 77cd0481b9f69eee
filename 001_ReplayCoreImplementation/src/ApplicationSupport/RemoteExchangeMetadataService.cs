/*
 * Reads the Exchange configuration that an agentless guest's domain keeps in its directory over
 * LDAP, off the calling thread. It picks credentials and derives the directory server from the
 * user name or the guest name. It then reads the configuration naming context from RootDSE and
 * searches that partition for the Exchange server object matching the guest's short name or any of
 * its addresses. For a found server it reads the version and install path, and gathers the mail
 * stores from two searches merged without duplicates. Any failure is caught and kept in the
 * returned metadata rather than thrown.
 */
namespace Replay.Core.Implementation.ApplicationSupport
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Logging;

    /// <summary>
    /// Reads Exchange metadata of an agentless virtual machine's guest from the directory of its domain,
    /// where Exchange keeps its configuration: the guest's Exchange server object (found by the guest's
    /// name or addresses in the configuration partition) and the mail stores it owns, with the paths of
    /// their database, log and system files. The Exchange credentials are used when given, else the
    /// default ones. A guest without an Exchange server object has no Exchange installed; a directory
    /// that cannot be read leaves its error in the metadata.
    /// </summary>
    public class RemoteExchangeMetadataService : IRemoteExchangeMetadataService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Captures the major and minor numbers after the word "Version"; "Version 15.1 (Build
        /// 30225.42)" gives 15 and 1.
        /// </summary>
        private static readonly Regex BuildVersion = new Regex(@"Version\s+(\d+)\.(\d+)", RegexOptions.Compiled);

        public Task<ExchangeMetadata> GetExchangeMetadataAsync(string hostName, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials)
        {
            // The addresses are copied to a list before Task.Run, so the caller's sequence is
            // enumerated on the calling thread; null becomes an empty list.
            var addresses = (guestAddresses ?? Enumerable.Empty<string>()).ToList();
            return Task.Run(() => GetExchangeMetadata(hostName, addresses, metadataCredentials));
        }

        /// <summary>
        /// Any directory failure (a COM error on Windows, the LDAP library's own on other systems) is kept
        /// in the metadata, so the metadata refresh of the machine goes on.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The error is kept in the metadata")]
        private static ExchangeMetadata GetExchangeMetadata(string hostName, IList<string> guestAddresses, MetadataCredentials metadataCredentials)
        {
            var result = new ExchangeMetadata();
            var credentials = SelectCredentials(metadataCredentials);
            // Derived before the try, so the server name is available for the warning in the
            // catch.
            var directoryServer = GetDirectoryServer(hostName, credentials);
            try
            {
                string configurationContext;
                using (var rootDse = OpenEntry(directoryServer, "RootDSE", credentials))
                {
                    // RootDSE only supplies the distinguished name of the configuration partition
                    // that is opened and searched next.
                    configurationContext = (string)rootDse.Properties["configurationNamingContext"].Value;
                }

                using (var configuration = OpenEntry(directoryServer, configurationContext, credentials))
                {
                    var server = FindExchangeServer(configuration, hostName, guestAddresses);
                    if (server == null)
                    {
                        // When no server object matches, Exchange is reported as not installed and
                        // no error is set.
                        result.IsExchangeInstalled = false;
                        return result;
                    }

                    result.IsExchangeInstalled = true;
                    result.ExchangeServer = ReadExchangeServer(server, configuration);
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Exchange metadata of '{0}' cannot be read from the directory '{1}': {2}", hostName, directoryServer, e.Message);
                // Only the error is set; if the failure came while reading a found server,
                // IsExchangeInstalled is already true.
                result.ErrorDetails = new WCFClientBase.ServerError(e);
            }

            return result;
        }

        private static SearchResult FindExchangeServer(DirectoryEntry configuration, string hostName, IEnumerable<string> guestAddresses)
        {
            var names = new List<string>();
            if (!string.IsNullOrEmpty(hostName))
            {
                IPAddress ignored;
                // An IP address is kept whole, while a DNS name is cut to its first label, so
                // "exch01.example.local" is searched as name=exch01.
                names.Add(IPAddress.TryParse(hostName, out ignored) ? hostName : hostName.Split('.')[0]);
            }

            var filter = new StringBuilder("(&(objectClass=msExchExchangeServer)(|");
            foreach (var name in names)
            {
                filter.Append("(name=").Append(EscapeFilterValue(name)).Append(')');
            }

            // The host name and every guest address, with blanks removed and duplicates dropped
            // ignoring case, each add one network-address alternative.
            foreach (var address in new[] { hostName }.Concat(guestAddresses).Where(a => !string.IsNullOrEmpty(a)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                filter.Append("(networkAddress=ncacn_ip_tcp:").Append(EscapeFilterValue(address)).Append(')');
            }

            filter.Append("))");

            using (var searcher = new DirectorySearcher(configuration, filter.ToString(), new[] { "name", "distinguishedName", "serialNumber", "msExchInstallPath" }, SearchScope.Subtree))
            {
                // Only the first match is used; the null result for no match is read by the caller
                // as no Exchange.
                return searcher.FindOne();
            }
        }

        private static ExchangeServer ReadExchangeServer(SearchResult server, DirectoryEntry configuration)
        {
            var serverDn = Property(server, "distinguishedName");
            var exchangeServer = new ExchangeServer
            {
                Version = ParseVersion(Property(server, "serialNumber")),
                InstallPath = Property(server, "msExchInstallPath"),
                DisplayInstallPath = Property(server, "msExchInstallPath"),
                MailStores = new List<MailStore>(),
                LegacyStorageGroups = new List<LegacyStorageGroup>()
            };

            // Databases of Exchange 2010 and later name their server; older ones sit below it.
            var properties = new[] { "name", "objectGUID", "distinguishedName", "objectClass", "msExchEDBFile", "msExchESEParamLogFilePath", "msExchESEParamSystemPath" };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Stores come from two searches: those whose msExchOwningServer equals the server's
            // DN, and those in the subtree below the server's own entry.
            using (var owned = new DirectorySearcher(configuration, "(&(objectClass=msExchMDB)(msExchOwningServer=" + EscapeFilterValue(serverDn) + "))", properties, SearchScope.Subtree))
            using (var serverEntry = server.GetDirectoryEntry())
            using (var below = new DirectorySearcher(serverEntry, "(objectClass=msExchMDB)", properties, SearchScope.Subtree))
            using (var ownedStores = owned.FindAll())
            using (var storesBelow = below.FindAll())
            {
                foreach (SearchResult store in ownedStores.Cast<SearchResult>().Concat(storesBelow.Cast<SearchResult>()))
                {
                    // A store found by both searches is added once, keyed by DN ignoring case.
                    // Stores without a DN share the empty key, so only the first of them is kept.
                    if (!seen.Add(Property(store, "distinguishedName") ?? string.Empty))
                    {
                        continue;
                    }

                    var objectClasses = store.Properties["objectClass"].Cast<object>().Select(o => o.ToString()).ToList();
                    // objectGUID comes back as raw bytes; a missing value, or one that is not
                    // bytes, gives Guid.Empty.
                    var guidBytes = store.Properties["objectGUID"].Count > 0 ? store.Properties["objectGUID"][0] as byte[] : null;
                    var databasePath = Property(store, "msExchEDBFile");
                    var logPath = Property(store, "msExchESEParamLogFilePath");
                    var systemPath = Property(store, "msExchESEParamSystemPath");
                    // A store whose object classes include msExchPublicMDB is public and any other
                    // is private; the display paths are the directory paths unchanged.
                    exchangeServer.MailStores.Add(new MailStore
                    {
                        Name = Property(store, "name"),
                        ObjectGuid = guidBytes == null ? Guid.Empty : new Guid(guidBytes),
                        DistinguishedName = Property(store, "distinguishedName"),
                        MailStoreType = objectClasses.Contains("msExchPublicMDB", StringComparer.OrdinalIgnoreCase) ? MailStoreType.Public : MailStoreType.Private,
                        ExchangeDatabasePath = databasePath,
                        DisplayExchangeDatabasePath = databasePath,
                        LogFilePath = logPath,
                        DisplayLogFilePath = logPath,
                        SystemPath = systemPath,
                        DisplaySystemPath = systemPath
                    });
                }
            }

            return exchangeServer;
        }

        /// <summary>
        /// The server object's serial number reads e.g. "Version 15.1 (Build 30225.42)".
        /// </summary>
        private static ExchangeServerVersion ParseVersion(string serialNumber)
        {
            var match = string.IsNullOrEmpty(serialNumber) ? Match.Empty : BuildVersion.Match(serialNumber);
            if (!match.Success)
            {
                return ExchangeServerVersion.Unknown;
            }

            var major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var minor = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            switch (major)
            {
                case 8:
                    return ExchangeServerVersion.Exchange2007;
                case 14:
                    return ExchangeServerVersion.Exchange2010;
                case 15:
                    // Within major version 15 the minor number decides: 0 gives Exchange2013, 1
                    // gives Exchange2016, and 2 or more gives Exchange2019, so the sample above
                    // maps to Exchange2016.
                    return minor >= 2 ? ExchangeServerVersion.Exchange2019 : minor == 1 ? ExchangeServerVersion.Exchange2016 : ExchangeServerVersion.Exchange2013;
                default:
                    return ExchangeServerVersion.Unknown;
            }
        }

        private static BaseCredentials SelectCredentials(MetadataCredentials metadataCredentials)
        {
            // With null credentials, OpenEntry binds with the process's own security context.
            if (metadataCredentials == null)
            {
                return null;
            }

            if (metadataCredentials.ExchangeCredentials != null && !string.IsNullOrEmpty(metadataCredentials.ExchangeCredentials.UserName))
            {
                return metadataCredentials.ExchangeCredentials;
            }

            // Exchange credentials win only when they carry a user name; otherwise the default
            // credentials are used, and without those the metadata credentials object itself.
            return metadataCredentials.DefaultCredentials ?? metadataCredentials;
        }

        /// <summary>
        /// The domain named in the user name ("DOMAIN\user" or "user@domain"), else the domain part of the
        /// guest's name, else the guest itself.
        /// </summary>
        private static string GetDirectoryServer(string hostName, BaseCredentials credentials)
        {
            var userName = credentials == null ? null : credentials.UserName;
            if (!string.IsNullOrEmpty(userName))
            {
                var slash = userName.IndexOf('\\');
                if (slash > 0)
                {
                    return userName.Substring(0, slash);
                }

                var at = userName.IndexOf('@');
                if (at > 0 && at < userName.Length - 1)
                {
                    return userName.Substring(at + 1);
                }
            }

            IPAddress ignored;
            var dot = hostName == null ? -1 : hostName.IndexOf('.');
            // "exch01.example.local" yields "example.local"; an IP address, a name without a dot,
            // or null is returned as it is.
            return dot > 0 && !IPAddress.TryParse(hostName, out ignored) ? hostName.Substring(dot + 1) : hostName;
        }

        private static DirectoryEntry OpenEntry(string server, string path, BaseCredentials credentials)
        {
            var ldapPath = "LDAP://" + server + "/" + path;
            // Without a user name the entry binds with the default credentials; otherwise it uses
            // secure authentication, with the decrypted password when there is one.
            return credentials == null || string.IsNullOrEmpty(credentials.UserName)
                ? new DirectoryEntry(ldapPath)
                : new DirectoryEntry(ldapPath, credentials.UserName, credentials.PasswordDecrypted ?? credentials.Password, AuthenticationTypes.Secure);
        }

        private static string Property(SearchResult result, string name)
        {
            // The first value of a possibly multi-valued attribute, as an invariant string; null
            // when the attribute is absent.
            return result.Properties[name].Count > 0 ? Convert.ToString(result.Properties[name][0], CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515).
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (var c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '\\':
                    case '*':
                    case '(':
                    case ')':
                    case '\0':
                        // Each special character becomes a backslash and two lowercase hex digits,
                        // so '(' becomes \28 and '*' becomes \2a. A null value escapes to an empty
                        // string.
                        escaped.Append('\\').Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }
    }
}
