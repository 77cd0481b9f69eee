/*
 * Calls ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation directly with a
 * FakeShares mapper. FakeShares treats a path as a network path when it starts with two
 * backslashes, records each successful login as path|user|password, or throws its configured Error
 * instead. The tests cover a share login with the location's account, locations that need no
 * login, a refused login turned into an ArgumentException, and a MultipleConnectionsException the
 * export tolerates.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.NetworkAccess;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Core.Implementation.Export;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// A one-time export to a VMware Workstation folder on a network share logs in to the share first (and only then).
    /// </summary>
    public class ExportJobNetworkLocationTests
    {
        [Fact]
        public void WorkstationFolderOnAShareIsAuthenticatedWithTheLocationsAccount()
        {
            var shares = new FakeShares();
            // The path starts with two backslashes, so FakeShares.IsNetworkPath returns true for
            // it.
            var location = new VmwareWorkstationVirtualMachineLocation { Path = @"\\nas\exports", UserName = @"corp\backup", Password = "secret", Name = "vm1" };

            ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(shares, location);

            // The login uses FullTargetPath rather than Path, and exactly one login happens.
            Assert.Equal(new[] { location.FullTargetPath + "|" + @"corp\backup" + "|secret" }, shares.Authenticated);
        }

        [Fact]
        public void LocalFolderAndOtherTargetsNeedNoLogin()
        {
            var shares = new FakeShares();

            // A drive-letter path is no network path for FakeShares, and the Hyper-V location has
            // no share path, so neither call may log in.
            ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(shares, new VmwareWorkstationVirtualMachineLocation { Path = @"D:\exports", Name = "vm1" });
            ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(shares, new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01" });

            Assert.Empty(shares.Authenticated);
        }

        [Fact]
        public void ShareRefusingTheAccountStopsTheExportNamingThePathAndTheCause()
        {
            var shares = new FakeShares { Error = new UnauthorizedAccessException("Logon failure") };
            var location = new VmwareWorkstationVirtualMachineLocation { Path = @"\\nas\exports", UserName = "u", Password = "p", Name = "vm1" };

            // The UnauthorizedAccessException from the mapper must not escape as it is; the test
            // expects it wrapped in an ArgumentException.
            var exception = Assert.Throws<ArgumentException>(() => ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(shares, location));

            Assert.Contains(location.FullTargetPath, exception.Message);
            // The cause's text sits in the exception's Data under TargetError and ends with the
            // mapper's own message.
            Assert.EndsWith("Logon failure", (string)exception.Data["TargetError"]);
        }

        [Fact]
        public void ShareAlreadyConnectedWithAnotherAccountDoesNotStopTheExport()
        {
            var shares = new FakeShares { Error = new MultipleConnectionsException() };
            var location = new VmwareWorkstationVirtualMachineLocation { Path = @"\\nas\exports", UserName = "u", Password = "p", Name = "vm1" };

            // There is no assertion: the test passes when no exception comes out.
            ExportJob.AuthenticateToVmWareWorkstationOrVirtualBoxNetworkLocation(shares, location);
        }

        private sealed class FakeShares : INetworkShareMapper
        {
            public List<string> Authenticated { get; } = new List<string>();

            public Exception Error { get; set; }

            public bool IsNetworkPath(string path)
            {
                // Ordinal comparison keeps the prefix check exact; UNC-style paths are the only
                // network paths this fake knows.
                return path.StartsWith(@"\\", StringComparison.Ordinal);
            }

            public void AuthenticateNetworkPath(string path, string userName, string password)
            {
                // A set Error makes every login fail before anything is recorded.
                if (Error != null)
                {
                    throw Error;
                }

                Authenticated.Add(path + "|" + userName + "|" + password);
            }

            public bool HasWritePermissions(string path, string userName, string password)
            {
                return true;
            }

            /// <summary>
            /// Throws, so any attempt to map a drive fails the test.
            /// </summary>
            public string MapNetworkPathToLocalDrive(string path, string userName, string password)
            {
                throw new NotSupportedException();
            }

            public void UnmapNetworkPath(string path)
            {
            }
        }
    }
}
