/*
 * Runs a bulk push install as a parent background job with one child job per target machine. The
 * run first drops machines whose resolved addresses overlap another requested machine. It then
 * creates the child jobs, raises a started event and runs the children in parallel up to the
 * requested limit. Each child reports a cancelled, failed or succeeded event. Any failure fails
 * the whole job, and the optional cluster request is passed on only when every child succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Events.EventDefinitions.PushInstall;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.PushInstall
{
	// ReSharper disable once RedundantExtendsListEntry (ReSharper doesn't show warning that IPushInstallJob and IProlongedAction inherited from ParentBackgroundJob) 
	[BackgroundJobStaticInfo(BackgroundJobType.PushInstall, IsCancelable = true, JobProgressUnitName = "machines")]
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's ok.")]
	public sealed class PushInstallJob : ParentBackgroundJob, IPushInstallJob
	{
		public PushInstallJob(PushInstallJobRequest request) : base(request)
		{
		}

		public new PushInstallJobRequest Request => (PushInstallJobRequest)base.Request;

		[ExternalDependency]
		public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

		[ExternalDependency]
		public IClusterAgentsService ClusterAgentsService { get; set; }

		protected override Action JobActionInternal => PushInstallInternal;

		protected override void InitializeJobInternal()
		{
			// Uses the unfiltered count, which PushInstallInternal overwrites: 5 requested
			// machines with 2 resolving to the same address show 5 here and 4 later.
			Summary = SafeFormatter.Format(
				PushInstallLocalization.Culture,
				PushInstallLocalization.MultipleDeployingToMachine,
				WhiteLabelingService.WhiteLabelingInfo.ShortProductName,
				WhiteLabelingService.WhiteLabelingInfo.AgentProductName,
				Request.Machines.Count);
		}

		[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
			Justification = "Appeared after migration to latest CA")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		private void PushInstallInternal()
		{
			var filteredMachines = FilterDublicateMachines(Request.Machines);
			Summary = SafeFormatter.Format(
				PushInstallLocalization.Culture,
				PushInstallLocalization.MultipleDeployingToMachine,
				WhiteLabelingService.WhiteLabelingInfo.ShortProductName,
				WhiteLabelingService.WhiteLabelingInfo.AgentProductName,
				filteredMachines.Count);

			CreateChildJobs(filteredMachines);
			NotifyPushInstallStarted(filteredMachines, Request.JobId);

			// MaxDegreeOfParallelism caps how many machines deploy at once; ParallelOptions
			// accepts only positive values or -1 for no limit, so a zero count throws here.
			var options = new ParallelOptions
				{
					CancellationToken = CancellationToken
					, MaxDegreeOfParallelism = Request.SimultaneousJobsCount
				};
			CancellationToken.ThrowIfCancellationRequested();

			// Workers add failures concurrently, so a thread-safe collection gathers them for the
			// check after the loop.
			var exceptions = new BlockingCollection<Exception>();

			// The partitioner hands child jobs to workers one at a time.
			Parallel
				.ForEach(
					SingleItemPartitioner.Create(ChildJobs),
					options,
					childBackgroundJob =>
						{
							Exception exception = null;
							var agentJob = (IAgentPushInstallJob)childBackgroundJob;

							Action<Exception, string> exceptionLogHelper = (e, s) => Logger.ErrorException(e,
								"Deploying {0} {1} to '{2}' machine {3}.",
								WhiteLabelingService.WhiteLabelingInfo.ProductName,
								WhiteLabelingService.WhiteLabelingInfo.AgentProductName,
								agentJob.HostName,
								s);
							try
							{
								childBackgroundJob.CancellationToken.ThrowIfCancellationRequested();
								agentJob.StartJob();
								agentJob.Wait();
							}
							catch (AggregateException e)
							{
								AggregateException flattenExceptions = e.Flatten();
								exceptionLogHelper(e, "failed");
								// A cancellation anywhere inside the aggregate is not treated as a
								// failure; otherwise only the first inner exception is reported,
								// and any later inner errors appear only in the log.
								if (!flattenExceptions.InnerExceptions.Any(ie => ie is OperationCanceledException))
									exception = flattenExceptions.InnerExceptions.FirstOrDefault();
							}
							catch (OperationCanceledException e)
							{
								exceptionLogHelper(e, "cancelled");
							}
							catch (Exception e)
							{
								Logger.ErrorException(e, "failed");
								exception = e;
							}

							// A cancelled child is reported as cancelled even if an exception was
							// captured, and it adds nothing to the failure list.
							if (childBackgroundJob.Status == JobStatus.Cancelled)
							{
								NotifyPushInstallCancelled(agentJob.HostName);
								return;
							}

							if (exception != null)
							{
								NotifyPushInstallFailed(agentJob.HostName, exception);
								exceptions.Add(exception);
							}
							else
							{
								NotifyPushInstallSucceeded(agentJob.HostName);
							}
						});

			// This check runs before the failure list so that cancelling the whole job ends it as
			// cancelled rather than as a failed deploy.
			CancellationToken.ThrowIfCancellationRequested();

			if (exceptions.Any())
			{
				Logger.Debug("At least one push install failed; the entire deploying will be regarded as failed");
				// whole bulk deploy is regarded as failed if at least one agent was failed to install
				throw new ReplayException(
					PushInstallLocalization.FailedToDeploy,
					new AggregateException(exceptions));
			}

			// Reached only when every child succeeded, since any failure throws above.
			if (Request.AddClusterRequest != null)
			{
				Logger.Debug("Agents on cluster nodes were upgraded. Start protect cluster.");
				ClusterAgentsService.AddClusterAgent(Request.AddClusterRequest, CancellationToken);
			}
		}

		/// <summary>
		/// Each child request names this job as its parent, and AddChildJob registers the built job
		/// so that the parallel loop finds it in ChildJobs.
		/// </summary>
		private void CreateChildJobs(IEnumerable<PushInstallMachine> machines)
		{
			foreach (var machine in machines)
			{
				var request =
					new AgentPushInstallJobRequest
						{
							ParentBackgroundJob = this, TargetMachine = machine
						};

				var childJob = (IAgentPushInstallJob)BackgroundJobInstanceBuilder.CreateJob(request);
				AddChildJob(childJob);
			}
		}

		private void NotifyPushInstallStarted(IEnumerable<PushInstallMachine> machines, Guid jobId)
		{
			var eventInfo = new PushInstallStartedEventDetailsInfo(machines, jobId);
			EventGenerator.GenerateEvent<PushInstallStartedEvent, PushInstallStartedEventDetailsInfo>(eventInfo);
		}

		private void NotifyPushInstallFailed(string hostName, Exception exception)
		{
			var eventInfo = new PushInstallFailedEventDetailsInfo(hostName)
				{
					ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(exception)
				};
			EventGenerator.GenerateEvent<PushInstallFailedEvent, PushInstallFailedEventDetailsInfo>(eventInfo);
		}

		private void NotifyPushInstallSucceeded(string hostName)
		{
			var eventInfo = new PushInstallSucceededEventDetailsInfo(hostName);
			EventGenerator.GenerateEvent<PushInstallSucceededEvent, PushInstallSucceededEventDetailsInfo>(eventInfo);
		}

		private void NotifyPushInstallCancelled(string hostName)
		{
			var eventInfo = new PushInstallCancelledEventDetailsInfo(hostName);
			EventGenerator.GenerateEvent<PushInstallCancelledEvent, PushInstallCancelledEventDetailsInfo>(eventInfo);
		}

		private void NotifyPushInstallHasDuplicates(string hostName)
		{
			var eventInfo = new PushInstallDuplicateEventDetailsInfo(hostName);
			EventGenerator.GenerateEvent<PushInstallDuplicateEvent, PushInstallDuplicateEventDetailsInfo>(eventInfo);
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's OK")]
		private PushInstallMachinesCollection FilterDublicateMachines(PushInstallMachinesCollection machines)
		{
			var filteredMachines = new PushInstallMachinesCollection();
			var dublicateHostNames = new List<string>();
			var requestMachinesMap = new ConcurrentDictionary<PushInstallMachine, IEnumerable<System.Net.IPAddress>>();

			try
			{
				var localhostAddresses = System.Net.Dns.GetHostAddresses("localhost");

				// Lookups run in parallel, hence the concurrent map; a failed lookup throws out of
				// Parallel.ForEach into the catch below.
				Parallel.ForEach(machines, machine => 
					requestMachinesMap.TryAdd(machine, 
						System.Net.Dns.GetHostAddresses(machine.HostName).Except(localhostAddresses)));

				foreach (var map in requestMachinesMap)
				{
					if (dublicateHostNames.Contains(map.Key.HostName))
						continue;

					var dublicates =
						requestMachinesMap
							.Where(x => x.Key != map.Key)
							.Where(x => x.Value.Intersect(map.Value).Any())
							.Select(x => x.Key)
							.ToList();

					if (dublicates.Any())
						dublicateHostNames.AddRange(dublicates.Select(x => x.HostName));

					filteredMachines.Add(map.Key);
				}

				// distinct is important here for the case when there are dublicate entries in the incoming request
				var dublicatesList =
					dublicateHostNames
						.Distinct()
						.Except(filteredMachines.Select(x => x.HostName)).ToList();

				// The Except above drops names that were also kept, so two entries with the same
				// host name keep one and report nothing.
				if (dublicatesList.Any())
					NotifyPushInstallHasDuplicates(string.Join(", ", dublicatesList));
			}
			catch (Exception e)
			{
				Logger.ErrorException(e, "Error when attempting to filter Bulk Deploy duplicate machines.");
				// Any error, such as a host that cannot be resolved, falls back to deploying to
				// every requested machine unfiltered.
				return machines;
			}

			return filteredMachines;
		}
	}
}
