/*
 * Runs a real started Core against an HttpListener on a free local port that acts as the update
 * server. Serve answers manifest requests with a version one major above the installed one. It
 * answers package requests with four fixed bytes and counts them. The test points the Core's
 * update setting at the listener and runs two forced updates, first with a hash that can't match,
 * then with the package's real SHA-256. Afterwards it restores the setting and removes the
 * download folder, and RunUpdate polls completed jobs until a new top-level update job appears.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Implementation.AutomaticUpdate;
using Replay.Core.Implementation.Licensing;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    /// <summary>
    /// A forced update of the started Core against an update server on this machine: the job downloads the package into
    /// the downloader's folder, checks its hash and starts its installer (a Windows installer, which can't start here).
    /// </summary>
    public class AutoUpdateJobTests
    {
        /// <summary>
        /// The package body served; its SHA-256 is the hash the second run expects.
        /// </summary>
        private static readonly byte[] Package = { 1, 2, 3, 4 };

        /// <summary>
        /// Counts package downloads. Serve runs on listener callback threads while the test reads
        /// the count, hence Interlocked.
        /// </summary>
        private int _packageRequests;

        /// <summary>
        /// Set by the test before each run and read by Serve when it writes the manifest.
        /// </summary>
        private string _sha256Hash;

        [Fact]
        public void AForcedUpdateDownloadsAndChecksThePackageAndStartsItsInstaller()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p11-update-" + Guid.NewGuid().ToString("N"));
            var server = "http://localhost:" + StartedCore.GetFreePort() + "/";
            // Kept so the finally block can restore the original update server.
            var setting = ConfigurationManager.AppSettings[ManifestResolver.UpdateServerUriSettingName];
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(server);
                listener.Start();
                // Starts the first asynchronous accept; Serve re-arms it for each later request.
                listener.BeginGetContext(Serve, listener);
                StartedCore.SetAppSetting(ManifestResolver.UpdateServerUriSettingName, server);
                try
                {
                    StartedCore.Run(() =>
                    {
                        ((LicenseService)Container.Current.Resolve<ILicenseService>()).SetPrivacyPolicy(PrivacyPolicy.Accepted);
                        var service = (AutoUpdateService)Container.Current.Resolve<IAutoUpdateService>();
                        var configuration = service.ReadConfiguration();
                        configuration.DownloaderConfiguration.DestinationFolder = folder;
                        service.WriteConfiguration(configuration);

                        // 64 zeros is a well-formed SHA-256 hex string that can't match the
                        // package, so the download child fails its hash check.
                        _sha256Hash = new string('0', 64);
                        var job = RunUpdate(service);
                        Assert.Equal(JobStatus.Failed, job.ChildJobsInfo[0].Status);
                        Assert.Contains("SHA-256", job.ChildJobsInfo[0].FailureReason.Message);
                        // The installer child neither succeeded nor failed, because the download
                        // before it failed.
                        Assert.False(job.ChildJobsInfo[1].Status == JobStatus.Success || job.ChildJobsInfo[1].Status == JobStatus.Failed);

                        // Uppercase hex of the package's real SHA-256, so the second download
                        // passes the check.
                        _sha256Hash = string.Concat(SHA256.Create().ComputeHash(Package).Select(b => b.ToString("X2")));
                        job = RunUpdate(service);
                        Assert.Equal(JobStatus.Success, job.ChildJobsInfo[0].Status);
                        Assert.Equal(Package, File.ReadAllBytes(Path.Combine(folder, "CoreInstaller.exe")));
                        // The installer was started: a Windows installer can't start on this machine.
                        Assert.Equal(JobStatus.Failed, job.ChildJobsInfo[1].Status);
                        // One package request per run: the first run's package was fetched and
                        // then rejected, not skipped.
                        Assert.Equal(2, _packageRequests);
                        // A failed update must leave the background job service running.
                        Assert.Equal(BackgroundJosProcessingState.Running, Container.Current.Resolve<IBackgroundJobService>().State);
                    });
                }
                finally
                {
                    StartedCore.SetAppSetting(ManifestResolver.UpdateServerUriSettingName, setting);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a forced upgrade and waits for a new finished top-level update job. Jobs are
        /// counted before the start so older completed ones are ignored.
        /// </summary>
        private static BackgroundJobInfo RunUpdate(AutoUpdateService service)
        {
            var provider = Container.Current.Resolve<IBackgroundJobService>().BackgroundJobsProvider;
            var before = provider.CompletedJobsInfo.Count(info => info.JobType == BackgroundJobType.AutoUpdate && info.ParentJobId == null);
            service.ForceUpgrade();
            // 300 polls 100 ms apart give the job about 30 seconds.
            for (var i = 0; i < 300; i++)
            {
                var done = provider.CompletedJobsInfo.Where(info => info.JobType == BackgroundJobType.AutoUpdate && info.ParentJobId == null).ToList();
                if (done.Count > before)
                {
                    // The latest by end time is the one just started.
                    var job = done.OrderBy(info => info.EndTime).Last();
                    // Both runs end Failed at the top level, each with a download child and an
                    // installer child.
                    Assert.Equal(JobStatus.Failed, job.Status);
                    Assert.Equal(2, job.ChildJobsInfo.Count);
                    return job;
                }

                Thread.Sleep(100);
            }

            // Reached only if no new update job completes within the polling window.
            throw new TimeoutException("The update job did not end.");
        }

        private void Serve(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // Re-arms the accept before answering, so the next request can be accepted while
                // this one is served.
                listener.BeginGetContext(Serve, listener);
            }
            catch (ObjectDisposedException)
            {
                // EndGetContext throws this once the listener is disposed at the end of the test,
                // which ends the accept loop.
                return;
            }

            using (var response = context.Response)
            {
                // Package requests are told apart from manifest requests by how the path ends.
                if (context.Request.Url.AbsolutePath.EndsWith("/CoreInstaller.exe", StringComparison.Ordinal))
                {
                    Interlocked.Increment(ref _packageRequests);
                    response.OutputStream.Write(Package, 0, Package.Length);
                    return;
                }

                var installed = UpdateManifest.GetInstalledVersion();
                // The version is one major above the installed one so the Core treats it as newer.
                // The link is resolved against the request URL, so it points back at this
                // listener.
                new DataContractSerializer(typeof(UpdateManifest)).WriteObject(response.OutputStream, new UpdateManifest
                {
                    Version = new ProductVersion(new Version(installed.Major + 1, 0, 0, 0).ToString()),
                    DownloadLink = new Uri(context.Request.Url, "/CoreInstaller.exe").ToString(),
                    Sha256Hash = _sha256Hash
                });
            }
        }
    }
}
