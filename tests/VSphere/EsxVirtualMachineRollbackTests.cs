/*
 * Tests rollback on the ESX virtual machine agent client, built over a faked machine client that
 * reports epoch 40, with Shutdown and other calls set up per test. StartRollback either throws at
 * once, when a volume's metadata cannot be read, or starts work that WaitUntilFinished polls
 * through GetRollbackMountDismountStatus. The tests check the order of machine calls: shutdown
 * before preparing for the restore, and ending the restore before the new epoch is set. They also
 * check that the machine is powered on afterwards, even after a failed start, but only once
 * Shutdown has succeeded.
 */
using System;
using System.Threading;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.VSphere;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    /// <summary>
    /// Restoring a recovery point into an ESX virtual machine: the machine's agent client runs the rollback itself.
    /// </summary>
    public class EsxVirtualMachineRollbackTests
    {
        private readonly Fake<IEsxVirtualMachineClient> _machine = new Fake<IEsxVirtualMachineClient>();
        /// <summary>
        /// Client under test; its machine client is the fake above, and its vSphere service fake
        /// reports nbdssl as the preferred transport.
        /// </summary>
        private readonly EsxVirtualMachineAgentClient _client;

        public EsxVirtualMachineRollbackTests()
        {
            // Over NBDSSL the disks are written one after another, in one task.
            _machine.Returns("GetEpoch", 40u);
            _client = new EsxVirtualMachineAgentClient(new AgentDescriptor { Id = Guid.NewGuid(), DisplayName = "web", HostUri = new Uri("https://vcenter.example/vm-12") },
                null, null, _machine.Object, new Fake<IVSphereService>().Returns("GetPreferredTransport", "nbdssl").Object, null, null, null, null, CancellationToken.None);
        }

        private RollbackStatus WaitUntilFinished()
        {
            // Polls up to 100 times with 50 ms sleeps, so a rollback has roughly five seconds to
            // finish before the test fails with a TimeoutException.
            for (var i = 0; i < 100; i++)
            {
                var status = _client.GetRollbackMountDismountStatus().RollbackStatus;
                if (status.IsFinished)
                {
                    return status;
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException("The rollback did not finish.");
        }

        [Fact]
        public void TheMachineIsShutDownRestoredAndGivenANewEpoch()
        {
            _machine.Returns("Shutdown", true);
            uint epoch = 0;
            _machine.On("SetEpoch", args => { epoch = (uint)args[0]; return null; });

            _client.StartRollback(new StartRollbackRequest { NetworkTimeout = TimeSpan.FromMinutes(1) });
            var status = WaitUntilFinished();

            Assert.Null(status.FailureReason);
            // With the machine reporting epoch 40, the epoch written back after the restore is
            // expected to be 140.
            Assert.Equal(140u, epoch);
            Assert.True(_machine.Calls.IndexOf("Shutdown") < _machine.Calls.IndexOf("PrepareForBackupOrRestore"));
            Assert.True(_machine.Calls.IndexOf("EndBackupOrRestore") < _machine.Calls.IndexOf("SetEpoch"));
            Assert.Contains("StartPowerOn", _machine.Calls);
        }

        [Fact]
        public void AVolumeWhoseMetadataCannotBeReadFailsTheStart()
        {
            var request = new StartRollbackRequest();
            // ReadVolumeMetadata is not set up on the fake, so this volume's metadata cannot be
            // read and StartRollback throws AgentIsOfflineException.
            request.Volumes.Add(new VolumeRollbackSpecification { VolumeName = new VolumeName("volume-1", "C:") });

            Assert.Throws<AgentIsOfflineException>(() => _client.StartRollback(request));

            // A start that throws still leaves a finished status carrying a failure reason;
            // Shutdown is not set to succeed here, so unlike the next test no power-on is
            // expected.
            var status = _client.GetRollbackMountDismountStatus().RollbackStatus;
            Assert.True(status.IsFinished);
            Assert.NotNull(status.FailureReason);
            Assert.DoesNotContain("StartPowerOn", _machine.Calls);
        }

        [Fact]
        public void AStartThatFailsAfterTheShutdownEndsTheRestoreAndPowersTheMachineOnAgain()
        {
            // With Shutdown succeeding, the same failing start must undo the shutdown: it ends the
            // restore and powers the machine on again.
            _machine.Returns("Shutdown", true);
            var request = new StartRollbackRequest();
            request.Volumes.Add(new VolumeRollbackSpecification { VolumeName = new VolumeName("volume-1", "C:") });

            Assert.Throws<AgentIsOfflineException>(() => _client.StartRollback(request));

            Assert.Contains("EndBackupOrRestore", _machine.Calls);
            Assert.Contains("StartPowerOn", _machine.Calls);
        }

        [Fact]
        public void AFailedEndOfRestoreIsTheRollbacksFailure()
        {
            // An exception from EndBackupOrRestore becomes the rollback's failure reason, and the
            // new epoch is then never set.
            _machine.On("EndBackupOrRestore", _ => { throw new InvalidOperationException("snapshot locked"); });

            _client.StartRollback(new StartRollbackRequest());
            var status = WaitUntilFinished();

            Assert.Equal("snapshot locked", status.FailureReason.Message);
            Assert.DoesNotContain("SetEpoch", _machine.Calls);
        }
    }
}
