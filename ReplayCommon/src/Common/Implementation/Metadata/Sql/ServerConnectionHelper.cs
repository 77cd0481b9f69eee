using System.Data.SqlClient;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Implementation.Metadata.Sql
{
    public static class ServerConnectionHelper
    {
        /// <summary>
        /// The connection settings of the instance that the credentials name: Windows authentication, or
        /// the SQL Server login they give.
        /// </summary>
        public static SqlConnectionStringBuilder ToConnectionInfo(InstanceCredentials credentials)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(credentials.InstanceName) ? "." : credentials.InstanceName,
                IntegratedSecurity = credentials.UseWindowsAuthentication
            };

            if (!credentials.UseWindowsAuthentication)
            {
                builder.UserID = credentials.UserName ?? string.Empty;
                builder.Password = credentials.PasswordDecrypted ?? credentials.Password ?? string.Empty;
            }

            return builder;
        }
    }
}
