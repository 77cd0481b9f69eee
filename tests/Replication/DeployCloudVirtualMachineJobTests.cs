/*
 * Tests how DeployCloudVirtualMachineJob handles failures, using a fake deployment engine whose
 * calls are recorded by name. Deploy builds a request with an Azure configuration. It wires in a
 * fake cloud service that returns a matching Azure account and a factory that hands out the given
 * engine. It then calls the job's non-public InitializeJobInternal and Deploy, in that order,
 * through reflection. The two tests vary whether the engine reports the machine as created and
 * whether the request came from this Core or a remote one. Each test then checks whether Revert
 * and RemoveSourceContainerDisks were called.
 */
using System;
using System.Reflection;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Implementation.Cloud.Deployment;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class DeployCloudVirtualMachineJobTests
    {
        [Fact]
        public void FailedDeploymentWithoutAMachineIsRevertedAndTheExportedDisksRemoved()
        {
            // StartDeploy throws and the machine is reported as not created, so the job is
            // expected to revert and to remove the exported disks.
            var engine = new Fake<ICloudVirtualMachineDeploymentEngine>()
                .On("StartDeploy", a => { throw new InvalidOperationException("copy failed"); })
                .Returns("get_IsVirtualMachineCreated", false);

            var error = Assert.Throws<CloudVirtualMachineDeploymentException>(() => Deploy(engine, RequestOrigin.Self));

            Assert.Contains("Revert", engine.Calls);
            Assert.Contains("RemoveSourceContainerDisks", engine.Calls);
            // The engine's original exception must survive as the inner exception of the
            // deployment exception.
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }

        [Fact]
        public void FailedDeploymentThatCreatedTheMachineKeepsItAndARemoteRequestKeepsTheDisks()
        {
            // Here the failure comes later, in EndDeploy, with the machine already created; with a
            // Remote origin neither cleanup step may run.
            var engine = new Fake<ICloudVirtualMachineDeploymentEngine>()
                .On("EndDeploy", a => { throw new TimeoutException("machine never ran"); })
                .Returns("get_IsVirtualMachineCreated", true);

            Assert.Throws<CloudVirtualMachineDeploymentException>(() => Deploy(engine, RequestOrigin.Remote));

            Assert.DoesNotContain("Revert", engine.Calls);
            Assert.DoesNotContain("RemoveSourceContainerDisks", engine.Calls);
        }

        private static void Deploy(Fake<ICloudVirtualMachineDeploymentEngine> engine, RequestOrigin origin)
        {
            var accountId = Guid.NewGuid();
            var request = new DeployCloudVirtualMachineJobRequest
            {
                Origin = origin,
                Configuration = new WindowsAzureVirtualMachineDeploymentConfiguration { CloudAccountId = accountId, VirtualMachineName = "vm1" }
            };
            // The account id in the configuration must match the one the fake cloud service
            // returns from GetCloudAccount.
            var job = new DeployCloudVirtualMachineJob(request)
            {
                CloudService = new Fake<ICloudService>().Returns("GetCloudAccount", new CloudAccount { AccountId = accountId, CloudType = CloudType.Azure }).Object,
                DeploymentEngineFactory = new Fake<ICloudVirtualMachineDeploymentEngineFactory>().Returns("Create", engine.Object).Object
            };

            // Both steps are non-public and are reached by name; initialization comes first so
            // Deploy runs on an initialized job.
            Invoke(job, "InitializeJobInternal");
            Invoke(job, "Deploy");
        }

        private static void Invoke(object job, string method)
        {
            try
            {
                // A null argument array fits these parameterless methods.
                job.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(job, null);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps anything the method throws in TargetInvocationException;
                // rethrowing the inner exception lets Assert.Throws see the job's own exception
                // type.
                throw ex.InnerException;
            }
        }
    }
}
