using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;

namespace Replay.Core.Tests
{
    /// <summary>
    /// The replacements of the cloud storage services, as the README starts them, for tests whose jobs go to an Azure or an
    /// Amazon S3 account: azurite (blob storage) and s3rver, installed in stubs/ by npm, run by node on free ports of this
    /// machine with a folder of their own; the Core's settings point its providers at them. Stopped and removed afterwards.
    /// </summary>
    internal static class StartedCloudStorage
    {
        /// <summary>Azurite's development account, which it knows without being told.</summary>
        public const string AzureAccountName = "devstoreaccount1";

        public const string AzureAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        /// <summary>The access key (and its secret) that s3rver knows without being told; it checks the key, not the secret.</summary>
        public const string AmazonAccessKey = "S3RVER";

        public static CloudAccount AzureAccount(string key = AzureAccountKey)
        {
            return new CloudAccount
            {
                DisplayName = "azure",
                CloudType = CloudType.Azure,
                Credentials = new WindowsAzureCredentials { AccountName = AzureAccountName, AccountKey = key }
            };
        }

        public static CloudAccount AmazonAccount(string accessKey = AmazonAccessKey)
        {
            return new CloudAccount
            {
                DisplayName = "amazon",
                CloudType = CloudType.AmazonCloud,
                Credentials = new AmazonCredentials { AccessKey = accessKey, SecretKey = AmazonAccessKey }
            };
        }

        public static void Run(Action test)
        {
            var folder = Path.Combine(Path.GetTempPath(), "cloud-storage-" + Guid.NewGuid().ToString("N"));
            var azurePort = StartedCore.GetFreePort();
            var amazonPort = StartedCore.GetFreePort();
            var azureSetting = ConfigurationManager.AppSettings[AzureCloudProvider.BlobEndpointSettingName];
            var amazonSetting = ConfigurationManager.AppSettings[AmazonCloudProvider.ServiceUrlSettingName];
            using (var azurite = Start("azurite-blob", azurePort, "--blobHost 127.0.0.1 --blobPort " + azurePort + " --location \"" + Path.Combine(folder, "azure") + "\" --skipApiVersionCheck --disableTelemetry --silent"))
            using (var s3rver = Start("s3rver", amazonPort, "--address 127.0.0.1 --port " + amazonPort + " --directory \"" + Path.Combine(folder, "amazon") + "\" --silent"))
            {
                try
                {
                    StartedCore.SetAppSetting(AzureCloudProvider.BlobEndpointSettingName, "http://127.0.0.1:" + azurePort);
                    StartedCore.SetAppSetting(AmazonCloudProvider.ServiceUrlSettingName, "http://127.0.0.1:" + amazonPort);
                    test();
                }
                finally
                {
                    StartedCore.SetAppSetting(AzureCloudProvider.BlobEndpointSettingName, azureSetting);
                    StartedCore.SetAppSetting(AmazonCloudProvider.ServiceUrlSettingName, amazonSetting);
                    Stop(azurite);
                    Stop(s3rver);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
        }

        /// <summary>Starts the npm package's program of that name with node and waits up to 30 seconds for its port.</summary>
        private static Process Start(string program, int port, string arguments)
        {
            var script = Path.Combine(StubsFolder(), "node_modules", ".bin", program);
            var process = Process.Start(new ProcessStartInfo("node", "\"" + script + "\" " + arguments) { UseShellExecute = false });
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return process;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            Stop(process);
            throw new TimeoutException(program + " did not listen on port " + port + ".");
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10000);
            }
        }

        /// <summary>The stubs/ folder above the tests' program, where `npm ci` installed the packages.</summary>
        private static string StubsFolder()
        {
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var stubs = Path.Combine(folder.FullName, "stubs");
                if (Directory.Exists(Path.Combine(stubs, "node_modules")))
                {
                    return stubs;
                }
            }

            throw new InvalidOperationException("No stubs/node_modules above " + AppDomain.CurrentDomain.BaseDirectory + ": run `npm ci` in stubs/.");
        }
    }
}
