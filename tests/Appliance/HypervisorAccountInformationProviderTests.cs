/*
 * Exercises the hypervisor account provider, which stores the account and the storage locations
 * through a configuration service on a temp folder. CreateProvider makes and initialises a new
 * provider on the same folder each time, so a second provider reads what the first stored.
 * Validators come from the real validator factory, and each refusal shown here surfaces as
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Core.Implementation.Appliance.Virtual;
using Replay.Core.Implementation.Appliance.Virtual.Validation;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class HypervisorAccountInformationProviderTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-hypervisor-" + Guid.NewGuid().ToString("N"));

        private HypervisorAccountInformationProvider CreateProvider()
        {
            // Creating an existing folder again has no effect, so CreateProvider can be called
            // more than once in a test.
            Directory.CreateDirectory(_folder);
            var provider = new HypervisorAccountInformationProvider(new ConfigurationService(_folder), new HypervisorAccountInformationValidatorFactory());
            provider.Initialize();
            return provider;
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void AccountAndStorageLocationsAreKept()
        {
            var provider = CreateProvider();
            provider.SetupAccountInformation(new EsxiAccountInformation { VcenterHost = "esx", UserName = "root", Password = "p" });

            var id = provider.AddStorageLocation(new EsxiApplianceStorageLocation { FriendlyName = "Fast", DatastoreId = "ds-1" });

            // A second provider on the same folder returns the location added by the first. It
            // carries the id that AddStorageLocation returned and is marked valid for the stored
            // ESXi account.
            var locations = CreateProvider().GetAvailableStorageLocations();
            var location = Assert.IsType<EsxiApplianceStorageLocation>(locations.Single());
            Assert.Equal(id, location.Id);
            Assert.True(location.IsValid);
            Assert.Equal("esx", Assert.IsType<EsxiAccountInformation>(provider.GetHypervisorAccountInformation()).VcenterHost);

            // Deletion takes the id as a string, and the same provider sees the removal at once.
            provider.DeleteStorageLocation(id.ToString());
            Assert.Empty(provider.GetAvailableStorageLocations());
        }

        [Fact]
        public void InvalidAccountsAndLocationsAreRefused()
        {
            var provider = CreateProvider();
            // An ESXi account without a host is refused, and a location cannot be added while no
            // account is set.
            Assert.Throws<InvalidOperationException>(() => provider.SetupAccountInformation(new EsxiAccountInformation { UserName = "root" }));
            Assert.Throws<InvalidOperationException>(() => provider.AddStorageLocation(new EsxiApplianceStorageLocation { FriendlyName = "Fast", DatastoreId = "ds-1" }));

            provider.SetupAccountInformation(new HyperVAccountInformation { HyperVServerAddress = "hv", UserName = "admin" });
            // Once a Hyper-V account is set, ESXi locations are refused, and Hyper-V locations
            // need a non-empty friendly name.
            Assert.Throws<InvalidOperationException>(() => provider.AddStorageLocation(new EsxiApplianceStorageLocation { FriendlyName = "Fast", DatastoreId = "ds-1" }));
            Assert.Throws<InvalidOperationException>(() => provider.AddStorageLocation(new HyperVApplianceStorageLocation { FriendlyName = string.Empty, FolderPath = @"D:\VMs" }));

            provider.AddStorageLocation(new HyperVApplianceStorageLocation { FriendlyName = "Disks", FolderPath = @"D:\VMs" });
            // Friendly names are compared without regard to case, so DISKS clashes with Disks even
            // though it points at another folder.
            Assert.Throws<InvalidOperationException>(() => provider.AddStorageLocation(new HyperVApplianceStorageLocation { FriendlyName = "DISKS", FolderPath = @"E:\VMs" }));

            // Delete needs a parseable GUID of a stored location, and update needs the id of an
            // existing one.
            Assert.Throws<InvalidOperationException>(() => provider.DeleteStorageLocation("not-a-guid"));
            Assert.Throws<InvalidOperationException>(() => provider.DeleteStorageLocation(Guid.NewGuid().ToString()));
            Assert.Throws<InvalidOperationException>(() => provider.UpdateStorageLocation(new HyperVApplianceStorageLocation { Id = Guid.NewGuid(), FriendlyName = "Other", FolderPath = @"F:\" }));
        }
    }
}
