/*
 * Checks that the job finds the agent by RealAgentId through faked providers, gets its client, and
 * downloads each requested library to its local path with the real FileDownloaderFactory.
 * ServingClient fakes a client that serves in-memory bytes by file name, using per-transfer
 * session ids. Dispose removes the download folder, which the job creates only when files arrive.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Implementation.FileTransferring;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Exchange;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The download of the Exchange libraries from a protected Exchange server through its agent's file transfer.
    /// </summary>
    public class DownloadExchangeDllsJobTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; Dispose deletes it recursively if it was created.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p10-exchange-dlls-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _agentId = Guid.NewGuid();

        /// <summary>
        /// An agent client that serves files (as the agent software does).
        /// </summary>
        public interface IDownloadingAgentClient : IAgentClient, IFileDownloadTarget
        {
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private DownloadExchangeDllsJob CreateJob(IAgentClient client, params string[] dlls)
        {
            var agent = new Fake<IProtectedAgent>().Returns("get_DisplayName", "exchange01").Returns("GetAgentClient", client).Object;
            // get_Item returns the same agent for any id, so the job's lookup by RealAgentId
            // always finds "exchange01".
            var agents = new Fake<IAgentsDictionary<IProtectedAgent>>().Returns("get_Item", agent);
            var request = new DownloadExchangeDllsJobRequest { RealAgentId = _agentId };
            foreach (var dll in dlls)
            {
                // Each entry maps the file name asked from the agent to its local target under
                // <folder>\Exchange2016.
                request.DllsToDownload.Add(dll, Path.Combine(_folder, "Exchange2016", dll));
            }

            var job = new DownloadExchangeDllsJob(request)
            {
                AgentsProvider = new Fake<IAgentsProvider>().Returns("get_ProtectedAgents", agents.Object).Object,
                FileDownloaderFactory = new FileDownloaderFactory(),
                RateCalculatorFactory = new RateCalculatorFactory()
            };
            job.Initialize();
            return job;
        }

        private static void Run(BackgroundJob job)
        {
            var action = (Action)typeof(BackgroundJob).GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(job);
            action();
        }

        /// <summary>
        /// StartNewFileTransmitSession looks up the content by FileName, stores it under a new
        /// session Guid and reports its length. ContinueTransmitFile returns a new MemoryStream
        /// over the content of that session. A name that is not in files throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        private static IAgentClient ServingClient(ConcurrentDictionary<string, byte[]> files)
        {
            var sessions = new ConcurrentDictionary<Guid, byte[]>();
            return new Fake<IDownloadingAgentClient>()
                .On("StartNewFileTransmitSession", args =>
                {
                    var content = files[((FileTransmitRequest)args[0]).FileName];
                    var id = Guid.NewGuid();
                    sessions[id] = content;
                    // FileSize is what the job sizes its work from, as the 28-byte totals below
                    // show.
                    return new FileTransmitResponse { SessionId = id, FileSize = (ulong)content.Length };
                })
                .On("ContinueTransmitFile", args => new MemoryStream(sessions[(Guid)args[0]]))
                .Object;
        }

        [Fact]
        public void EveryLibraryIsDownloadedFromTheAgentToItsLocalPath()
        {
            var files = new ConcurrentDictionary<string, byte[]>();
            // 17 bytes of content, plus the 11 bytes below, gives the 28 bytes of total work
            // asserted below.
            files["ese.dll"] = Encoding.ASCII.GetBytes("ese library bytes");
            files["Microsoft.Exchange.Data.Common.dll"] = Encoding.ASCII.GetBytes("data common");
            var job = CreateJob(ServingClient(files), "ese.dll", "Microsoft.Exchange.Data.Common.dll");

            Run(job);

            Assert.Equal(files["ese.dll"], File.ReadAllBytes(Path.Combine(_folder, "Exchange2016", "ese.dll")));
            Assert.Equal(files["Microsoft.Exchange.Data.Common.dll"], File.ReadAllBytes(Path.Combine(_folder, "Exchange2016", "Microsoft.Exchange.Data.Common.dll")));
            // Work and progress count bytes downloaded: 17 + 11 = 28.
            Assert.Equal(28UL, job.TotalWork);
            Assert.Equal(28UL, job.Progress);
        }

        [Fact]
        public void AnAgentWhoseClientServesNoFilesFailsTheDownload()
        {
            // A client that is not a download target. The job fails with InvalidOperationException
            // and nothing is written under the folder.
            var job = CreateJob(new Fake<IAgentClient>().Object, "ese.dll");

            Assert.Throws<InvalidOperationException>(() => Run(job));
            Assert.False(Directory.Exists(_folder));
        }
    }
}
