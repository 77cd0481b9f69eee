using System;
using System.Data.SqlClient;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Core.Implementation.ApplicationSupport;
using Xunit;

namespace Replay.Core.Tests.P10
{
    /// <summary>
    /// Test of SQL credentials and SQL metadata of an agentless machine's guest over a SQL connection.
    /// </summary>
    public class RemoteSqlMetadataServiceTests
    {
        private static MetadataCredentials GuestCredentials()
        {
            var credentials = new MetadataCredentials { UserName = "GUEST\\admin", PasswordDecrypted = "guest-pw", SqlCredentials = new SqlCredentials() };
            credentials.SqlCredentials.InstancesCredentials.Add(new InstanceCredentials { InstanceName = "SALES", UserName = "sa", PasswordDecrypted = "sa-pw" });
            return credentials;
        }

        [Fact]
        public void ANamedInstanceWithItsOwnCredentialsUsesItsSqlLogin()
        {
            var builder = new SqlConnectionStringBuilder(RemoteSqlMetadataService.BuildConnectionString("10.0.0.5", "sales", GuestCredentials(), "master"));

            Assert.Equal("10.0.0.5\\sales", builder.DataSource);
            Assert.False(builder.IntegratedSecurity);
            Assert.Equal("sa", builder.UserID);
            Assert.Equal("sa-pw", builder.Password);
            Assert.Equal("master", builder.InitialCatalog);
        }

        [Fact]
        public void TheDefaultInstanceWithoutItsOwnCredentialsUsesTheGuestWindowsLogin()
        {
            var builder = new SqlConnectionStringBuilder(RemoteSqlMetadataService.BuildConnectionString("10.0.0.5", "MSSQLSERVER", GuestCredentials(), null));

            Assert.Equal("10.0.0.5", builder.DataSource);
            Assert.True(builder.IntegratedSecurity);
            Assert.Equal("GUEST\\admin", builder.UserID);
        }

        [Theory]
        [InlineData("13.0.5026.0", SqlServerVersion.Sql2016)]
        [InlineData("10.50.6000.34", SqlServerVersion.Sql2008R2)]
        [InlineData("10.0.6000.29", SqlServerVersion.Sql2008)]
        [InlineData("not a version", SqlServerVersion.Unknown)]
        public void TheInstanceVersionComesFromTheProductVersion(string productVersion, SqlServerVersion expected)
        {
            Assert.Equal(expected, RemoteSqlMetadataService.ToSqlServerVersion(productVersion));
        }

        [Fact]
        public void ACredentialTestWithoutAnAddressIsRefused()
        {
            var service = new RemoteSqlMetadataService();

            Assert.Throws<ArgumentNullException>(() => service.TestSqlConnection(null, null, GuestCredentials(), null));
        }
    }
}
