/*
 * Implements four Azure wrapper interfaces over the classic Service Management REST API of one
 * subscription. Each public method builds a path under the subscription and calls Get or Send. It
 * then maps elements of the service's XML namespace to metadata objects, or builds an XML body to
 * send. Send makes a new request per call, adds the version header and a client certificate
 * decoded from the base64 data, and turns error answers into WindowsAzureResourceNotFoundException
 * (for 404) or a WebException carrying the service's message. Missing or unparsable numbers read
 * as 0, and missing optional elements read as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// Calls the Azure classic Service Management REST API of one subscription, authenticated with
    /// the management certificate (base64 PKCS#12 as read from a publish settings file).
    /// </summary>
    public class WindowsAzureServiceManagementClient : IWindowsAzureRestApiWrapper, IAzureComputeManagementClientWrapper,
        IAzureStorageManagementClientWrapper, IAzureNetworkManagementClientWrapper
    {
        /// <summary>
        /// Sent as the x-ms-version header on every request.
        /// </summary>
        private const string ApiVersion = "2014-06-01";
        /// <summary>
        /// Every element read or written is qualified with this namespace; an unqualified name
        /// would not match anything in the answers.
        /// </summary>
        private static readonly XNamespace _ns = "http://schemas.microsoft.com/windowsazure";

        private readonly Uri _serviceManagementUrl;
        private readonly string _certificateData;
        private readonly Guid _subscriptionId;

        public WindowsAzureServiceManagementClient(Uri serviceManagementUrl, string certificateData, Guid subscriptionId)
        {
            if (serviceManagementUrl == null)
            {
                throw new ArgumentNullException("serviceManagementUrl");
            }
            // Only the URL is checked here. A null certificate string is turned into an empty byte
            // array later, in Send.
            _serviceManagementUrl = serviceManagementUrl;
            _certificateData = certificateData;
            _subscriptionId = subscriptionId;
        }

        #region IWindowsAzureRestApiWrapper

        public AzureSubscriptionUsageInfo GetAzureSubscriptionUsageInfo()
        {
            // An empty path is a GET on the subscription resource itself, whose element holds the
            // quota counts read below.
            var subscription = Get(string.Empty);
            return new AzureSubscriptionUsageInfo
            {
                MaxCoreCount = ReadInt(subscription, "MaxCoreCount"),
                CurrentCoreCount = ReadInt(subscription, "CurrentCoreCount"),
                MaxStorageAccounts = ReadInt(subscription, "MaxStorageAccounts"),
                CurrentStorageAccounts = ReadInt(subscription, "CurrentStorageAccounts")
            };
        }

        /// <summary>
        /// Sizes that virtual machines can use; a size the location offers is available and enabled, any other is
        /// marked available but not enabled.
        /// </summary>
        public WindowsAzureVirtualMachineSizeMetadataCollection ListVirtualMachineRoleSizes(string location)
        {
            // Locations match on Name or DisplayName, both compared case-insensitively. The role
            // sizes of every matching location are merged into one case-insensitive set. An
            // unknown location gives an empty set, which marks every size as not enabled.
            var locationSizes = new HashSet<string>(
                Get("locations").Elements(_ns + "Location")
                    .Where(l => string.Equals((string)l.Element(_ns + "Name"), location, StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)l.Element(_ns + "DisplayName"), location, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(l => l.Descendants(_ns + "VirtualMachinesRoleSizes").Elements(_ns + "RoleSize"))
                    .Select(e => e.Value), StringComparer.OrdinalIgnoreCase);

            // Only an explicit "false" in SupportedByVirtualMachines drops a size; a size without
            // that element is kept.
            var sizes = Get("rolesizes").Elements(_ns + "RoleSize")
                .Where(e => !string.Equals((string)e.Element(_ns + "SupportedByVirtualMachines"), "false", StringComparison.OrdinalIgnoreCase))
                .Select(e => new WindowsAzureVirtualMachineSizeMetadata
                {
                    Name = (string)e.Element(_ns + "Name"),
                    Label = (string)e.Element(_ns + "Label"),
                    Cores = ReadInt(e, "Cores"),
                    MemoryInMb = ReadInt(e, "MemoryInMb"),
                    MaxDataDiskCount = ReadInt(e, "MaxDataDiskCount"),
                    VirtualMachineSizeAvailabilityFlags = locationSizes.Contains((string)e.Element(_ns + "Name"))
                        ? VirtualMachineSizeAvailabilityFlags.AvailableAndEnabledForCurrentSubscription
                        : VirtualMachineSizeAvailabilityFlags.AvailableButNotEnabledForCurrentSubscription
                });
            return new WindowsAzureVirtualMachineSizeMetadataCollection(sizes);
        }

        #endregion

        #region IAzureComputeManagementClientWrapper

        /// <summary>
        /// Cloud services of the subscription; a non-empty location or resource (affinity) group narrows the list.
        /// </summary>
        public WindowsAzureCloudServiceMetadataCollection ListCloudServices(string resourceGroup, string location)
        {
            // Location and resource group filters apply together: with both given, a service must
            // match both. An empty filter matches everything.
            var services = Get("services/hostedservices").Elements(_ns + "HostedService")
                .Select(e =>
                {
                    // A service without a properties element gets null Location and ResourceGroup,
                    // so any non-empty filter then drops it.
                    var properties = e.Element(_ns + "HostedServiceProperties");
                    return new WindowsAzureCloudServiceMetadata
                    {
                        Name = (string)e.Element(_ns + "ServiceName"),
                        Label = DecodeLabel(properties == null ? null : (string)properties.Element(_ns + "Label")),
                        Location = properties == null ? null : (string)properties.Element(_ns + "Location"),
                        ResourceGroup = properties == null ? null : (string)properties.Element(_ns + "AffinityGroup")
                    };
                })
                .Where(s => string.IsNullOrEmpty(location) || string.Equals(s.Location, location, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrEmpty(resourceGroup) || string.Equals(s.ResourceGroup, resourceGroup, StringComparison.OrdinalIgnoreCase));
            return new WindowsAzureCloudServiceMetadataCollection(services);
        }

        public IEnumerable<string> GetCompatibleRoleSizesForCloudService(string cloudServiceName)
        {
            // The name is escaped so that it stays a single path segment. Descendants collects
            // RoleSize entries under VirtualMachinesRoleSizes at any depth of the detailed answer.
            var service = Get("services/hostedservices/" + Uri.EscapeDataString(cloudServiceName) + "?embed-detail=true");
            return service.Descendants(_ns + "VirtualMachinesRoleSizes").Elements(_ns + "RoleSize").Select(e => e.Value).ToList();
        }

        public WindowsAzureDeploymentMetadata GetDeploymentBySlot(string cloudServiceName, string deploymentSlot)
        {
            var deployment = Get("services/hostedservices/" + Uri.EscapeDataString(cloudServiceName) + "/deploymentslots/" + Uri.EscapeDataString(deploymentSlot));
            // A deployment without a RoleList yields an empty list of role names rather than null.
            var roleList = deployment.Element(_ns + "RoleList");
            return new WindowsAzureDeploymentMetadata
            {
                Name = (string)deployment.Element(_ns + "Name"),
                Slot = (string)deployment.Element(_ns + "DeploymentSlot"),
                Status = (string)deployment.Element(_ns + "Status"),
                VirtualNetworkName = (string)deployment.Element(_ns + "VirtualNetworkName"),
                RoleNames = roleList == null
                    ? new List<string>()
                    : roleList.Elements(_ns + "Role").Select(r => (string)r.Element(_ns + "RoleName")).ToList()
            };
        }

        public void AddDisk(string diskName, Uri mediaLink, bool isOperatingSystemDisk)
        {
            // XElement skips null content, so the OS element, fixed to "Windows", is present only
            // for an operating system disk. Label and Name both take the disk name.
            var disk = new XElement(_ns + "Disk",
                isOperatingSystemDisk ? new XElement(_ns + "OS", "Windows") : null,
                new XElement(_ns + "Label", diskName),
                new XElement(_ns + "MediaLink", mediaLink.AbsoluteUri),
                new XElement(_ns + "Name", diskName));
            Send("POST", "services/disks", disk);
        }

        public void DeleteDisk(string diskName)
        {
            // A DELETE with no body; any answer body is ignored.
            Send("DELETE", "services/disks/" + Uri.EscapeDataString(diskName), null);
        }

        public void CreateVirtualMachineDeployment(string cloudServiceName, string virtualMachineName, string roleSize,
            string operatingSystemDiskName, IList<string> dataDiskNames)
        {
            // A data disk's position in the list becomes its LUN: the first name gets Lun 0, the
            // second Lun 1, and so on. A null list produces an empty DataVirtualHardDisks element.
            var dataDisks = new XElement(_ns + "DataVirtualHardDisks",
                (dataDiskNames ?? new List<string>()).Select((name, lun) => new XElement(_ns + "DataVirtualHardDisk",
                    new XElement(_ns + "HostCaching", "None"),
                    new XElement(_ns + "DiskName", name),
                    new XElement(_ns + "Lun", lun))));
            // The deployment always goes to the Production slot. Its name, label and single role
            // name all equal the virtual machine name.
            var deployment = new XElement(_ns + "Deployment",
                new XElement(_ns + "Name", virtualMachineName),
                new XElement(_ns + "DeploymentSlot", "Production"),
                new XElement(_ns + "Label", virtualMachineName),
                new XElement(_ns + "RoleList",
                    new XElement(_ns + "Role",
                        new XElement(_ns + "RoleName", virtualMachineName),
                        new XElement(_ns + "RoleType", "PersistentVMRole"),
                        dataDisks,
                        new XElement(_ns + "OSVirtualHardDisk",
                            new XElement(_ns + "HostCaching", "ReadWrite"),
                            new XElement(_ns + "DiskName", operatingSystemDiskName)),
                        new XElement(_ns + "RoleSize", roleSize))));
            Send("POST", "services/hostedservices/" + Uri.EscapeDataString(cloudServiceName) + "/deployments", deployment);
        }

        #endregion

        #region IAzureStorageManagementClientWrapper

        public IEnumerable<string> GetAvailableStorageAccounts()
        {
            return Get("services/storageservices").Elements(_ns + "StorageService")
                .Select(e => (string)e.Element(_ns + "ServiceName")).ToList();
        }

        public string GetStorageAccountPrimaryKey(string storageAccountName)
        {
            // An answer without StorageServiceKeys yields null instead of throwing.
            var service = Get("services/storageservices/" + Uri.EscapeDataString(storageAccountName) + "/keys");
            var keys = service.Element(_ns + "StorageServiceKeys");
            return keys == null ? null : (string)keys.Element(_ns + "Primary");
        }

        public AzureStorageAccountProperties GetAzureStorageAccountProperties(string storageAccountName)
        {
            var service = Get("services/storageservices/" + Uri.EscapeDataString(storageAccountName));
            var properties = service.Element(_ns + "StorageServiceProperties");
            return new AzureStorageAccountProperties
            {
                Name = (string)service.Element(_ns + "ServiceName") ?? storageAccountName,
                Location = properties == null ? null : (string)properties.Element(_ns + "Location"),
                ResourceGroup = properties == null ? null : (string)properties.Element(_ns + "AffinityGroup")
            };
        }

        #endregion

        #region IAzureNetworkManagementClientWrapper

        public StringCollection ListAvailableVirtualNetworks()
        {
            // Network names are copied one by one into the StringCollection that the interface
            // returns.
            var names = Get("services/networking/virtualnetwork").Elements(_ns + "VirtualNetworkSite")
                .Select(e => (string)e.Element(_ns + "Name"));
            var result = new StringCollection();
            foreach (var name in names)
            {
                result.Add(name);
            }
            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// GETs {serviceManagementUrl}/{subscriptionId}/{path} and returns the root element of the answer; a 404
        /// becomes WindowsAzureResourceNotFoundException, any other failure the WebException with the error text.
        /// </summary>
        private XElement Get(string path)
        {
            return Send("GET", path, null);
        }

        /// <summary>
        /// Sends the request (with the XML body, if any) and returns the root element of the answer, null when it has
        /// none (an accepted asynchronous operation); errors as for <see cref="Get"/>.
        /// </summary>
        private XElement Send(string method, string path, XElement body)
        {
            var baseUri = _serviceManagementUrl.AbsoluteUri.TrimEnd('/') + "/" + _subscriptionId + "/";
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri + path));
            request.Method = method;
            request.Headers.Add("x-ms-version", ApiVersion);
            // The certificate is decoded and loaded again on every request. Its key goes to the
            // machine key set and is marked exportable.
            request.ClientCertificates.Add(new X509Certificate2(Convert.FromBase64String(_certificateData ?? string.Empty),
                (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable));
            try
            {
                // ContentLength must be set before the request stream is opened; writing to that
                // stream sends the body.
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
                    request.ContentType = "application/xml";
                    request.ContentLength = bytes.Length;
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    var text = reader.ReadToEnd();
                    // An empty or whitespace-only answer gives null, for example an accepted POST
                    // or DELETE.
                    return string.IsNullOrWhiteSpace(text) ? null : XDocument.Parse(text).Root;
                }
            }
            catch (WebException ex)
            {
                // Failures without an HTTP response (for example name resolution or timeouts)
                // rethrow the original exception unchanged.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                string message;
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // The service's Message element is preferred, then the raw error body, then
                    // the exception's own text.
                    message = ReadErrorMessage(reader.ReadToEnd()) ?? ex.Message;
                }
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new WindowsAzureResourceNotFoundException(message, ex);
                }
                // The new exception keeps the original status and response and holds the original
                // exception as its inner exception.
                throw new WebException(message, ex, ex.Status, response);
            }
        }

        /// <summary>
        /// Returns the Message element of an XML error body. Text that is not XML is returned as it
        /// is, and an empty body (which also fails to parse) gives null.
        /// </summary>
        private static string ReadErrorMessage(string body)
        {
            try
            {
                var root = XDocument.Parse(body).Root;
                return root == null ? null : (string)root.Element(_ns + "Message");
            }
            catch (System.Xml.XmlException)
            {
                return string.IsNullOrEmpty(body) ? null : body;
            }
        }

        /// <summary>
        /// A missing element or a non-integer value reads as 0; for example "abc" gives 0, not an
        /// error.
        /// </summary>
        private static int ReadInt(XElement element, string name)
        {
            var child = element.Element(_ns + name);
            int value;
            return child != null && int.TryParse(child.Value, out value) ? value : 0;
        }

        /// <summary>
        /// Labels are decoded from base64 as UTF-8. A label that is not valid base64 is returned as
        /// it is, and null or empty is returned unchanged.
        /// </summary>
        private static string DecodeLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return label;
            }
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(label));
            }
            catch (FormatException)
            {
                return label;
            }
        }

        #endregion
    }
}
