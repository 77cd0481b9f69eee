/*
 * Drives the export path in two ways. The first goes through the started Core's job and queue
 * services, where a request naming an unknown volume image must fail. The second uses a
 * VirtualMachineExporterFactory wired to fakes, where Prepare must first ask the builder factory
 * to attach to the target machine and only fall back to creating one. The Target helper records
 * which factory and builder calls happen and captures the bitmap handed to SetVolumeBlocksToCopy.
 * The Image helper builds a fake volume image whose allocated and changed bitmaps are separate
 * objects, so the assertions can tell by reference which set was chosen. Each exporter test
 * creates one Target, builds one exporter in a using block, calls Prepare and then checks the
 * recorded calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Export;
using Replay.Reporting.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The one-time export: the started Core queues and runs the export job; the exporter it hands out opens the machine
    /// an earlier export left at the target (else creates one) and tells the target's builder which blocks to copy.
    /// </summary>
    public class ExportJobExporterTests
    {
        [Fact]
        public void StartedCoreRunsTheExportJobAndFailsItForRecoveryPointsItDoesNotHold()
        {
            // StartedCore.Run wraps the body so that Container.Current resolves the services of a
            // running Core; the request from NewRequest names a volume image id that no storage
            // holds.
            StartedCore.Run(() =>
            {
                // PushJobToStart hands back the job object while the job runs in the background,
                // which is why the loop below polls IsDone.
                var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(NewRequest());
                // The 30-second deadline bounds the poll at about 300 sleeps of 100 ms, so an
                // unfinished job makes the status check fail instead of hanging the test.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!job.IsDone && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                Assert.Equal(JobStatus.Failed, job.Status);
                // GetBaseException unwraps any exceptions around the failure, so the check is on
                // the innermost cause: an ArgumentException whose message opens with the localized
                // text about unresolvable volume image ids.
                var error = Assert.IsType<ArgumentException>(job.FailureReasonException.GetBaseException());
                Assert.StartsWith(ExportLocalization.NoneOfTheVolumeImageIdsCouldBeResolvedToValidVolumeImages, error.Message);
            });
        }

        [Fact]
        public void QueueRefusesTheExportOfAMachineWithoutRecoveryPoints()
        {
            StartedCore.Run(() =>
            {
                // Unlike the job path above, the queue refuses this request synchronously:
                // EnqueueExport throws for the random agent id of NewRequest.
                var exception = Assert.Throws<InvalidOperationException>(() => Container.Current.Resolve<IExportQueueService>().EnqueueExport(NewRequest()));
                Assert.Contains("does not have recovery points", exception.Message);
            });
        }

        [Fact]
        public void NoEarlierExportAtTheTargetCreatesTheMachineAndCopiesEveryAllocatedBlock()
        {
            var target = new Target();
            // An Attach that throws FileNotFoundException is how this test presents a target with
            // no earlier export; the exporter must then fall back to Create.
            target.Builders.On("Attach", _ => { throw new FileNotFoundException("no machine there"); });
            // img-2 still chains to img-1 here, yet the expected blocks are the full allocated
            // set, so a previous image alone does not lead to an incremental copy.
            var image = new Image("img-2", new Image("img-1", null));

            // The using block disposes the exporter; any Dispose it passes on to the builder is
            // filtered out of the sequence checked below, so the check does not depend on it.
            using (var exporter = target.CreateExporter(image, new VmwareWorkstationVirtualMachineLocation { Path = "/exports", Name = "vm1" }))
            {
                exporter.Prepare();
            }

            // Attach is tried first and Create only after Attach failed: exactly these two factory
            // calls, in this order.
            Assert.Equal(new[] { "Attach", "Create" }, target.Builders.Calls);
            // Expected builder order: clear the snapshot, add the volume, read its custom
            // metadata, set the blocks to copy, then prepare.
            Assert.Equal(new[] { "ClearSnapshot", "AddVolume", "GetVolumeCustomMetadata", "SetVolumeBlocksToCopy", "Prepare" }, target.Builder.Calls.Where(c => c != "Dispose"));
            // Assert.Same checks reference identity, so the bitmap given to the builder must be
            // the very one the read-only mount returned from GetAllocatedBlocks.
            Assert.Same(image.Allocated, target.BlocksToCopy);
        }

        [Fact]
        public void EarlierExportOfTheSameChainCopiesOnlyTheBlocksChangedSinceAndHyperVDropsHalfWrittenDisks()
        {
            var target = new Target();
            var older = new Image("img-1", null);
            var image = new Image("img-2", older);
            // GetVolumeCustomMetadata answering img-1 is how the target reports that its disk
            // already holds the export of img-1, the previous image in the chain.
            target.Builder.Returns("GetVolumeCustomMetadata", "img-1");

            using (var exporter = target.CreateExporter(image, new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01", Name = "vm1" }))
            {
                exporter.Prepare();
            }

            // The machine attached, so Create is never called.
            Assert.Equal(new[] { "Attach" }, target.Builders.Calls);
            // The Workstation test above lists no such call; with a Hyper-V location, the attached
            // builder must also get DeleteCorruptedDisks.
            Assert.Contains("DeleteCorruptedDisks", target.Builder.Calls);
            // ChangedSince is set by the fake's GetChangedBlocksSince handler, so this proves the
            // exporter asked for changes relative to exactly the image the target reported.
            Assert.Same(older, image.ChangedSince);
            // The changed set, not the allocated one, reaches SetVolumeBlocksToCopy.
            Assert.Same(image.Changed, target.BlocksToCopy);
        }

        [Fact]
        public void TargetThatCannotStartAnExportIsNotOverwrittenByANewMachine()
        {
            var target = new Target();
            // Unlike FileNotFoundException, HyperVExportCannotStartException must escape from
            // Prepare instead of leading to Create.
            target.Builders.On("Attach", _ => { throw new HyperVExportCannotStartException("the machine is running"); });

            using (var exporter = target.CreateExporter(new Image("img-1", null), new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01", Name = "vm1" }))
            {
                Assert.Throws<HyperVExportCannotStartException>(() => exporter.Prepare());
            }

            // Checked after the using block, so disposal must not add a Create either.
            Assert.DoesNotContain("Create", target.Builders.Calls);
        }

        [Fact]
        public void TargetWithoutABuilderHereFailsThePreparationSayingWhere()
        {
            // UseBuilderOfThisCore swaps the fake factory for this Core's real
            // VirtualMachineBuilderFactory. For a Hyper-V location, the test expects Prepare to
            // fail there with NotSupportedException.
            var target = new Target { UseBuilderOfThisCore = true };

            using (var exporter = target.CreateExporter(new Image("img-1", null), new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01", Name = "vm1" }))
            {
                var exception = Assert.Throws<NotSupportedException>(() => exporter.Prepare());
                // The quoted 'vm1' comes from location.Description, which CreateExporter copies
                // from Name.
                Assert.Contains("'vm1'", exception.Message);
            }
        }

        /// <summary>
        /// Builds a one-machine ad hoc Hyper-V export of a volume image id that no storage holds,
        /// used by both started-Core tests.
        /// </summary>
        private static ExportJobRequest NewRequest()
        {
            return new ExportJobRequest
            {
                AgentIds = new AgentIdsCollection { Guid.NewGuid() },
                VolumeImageIds = new VolumeImageIdsCollection { "no-such-image" },
                Location = new HyperVVirtualMachineLocation { HyperVServerAddress = "hv01", Name = "vm1" },
                IsAdHocExport = true,
            };
        }


        /// <summary>
        /// Owns the fake builder factory and the single fake builder that both Attach and Create
        /// return. It builds exporters whose storage metadata resolves to the given Image.
        /// </summary>
        private sealed class Target
        {
            public Target()
            {
                // args[2] is the bitmap argument of SetVolumeBlocksToCopy; keeping it lets tests
                // compare it by reference to an Image's bitmaps.
                Builder.On("SetVolumeBlocksToCopy", args => { BlocksToCopy = (IBitmap)args[2]; return null; });
                // Both factory methods return the same builder, so builder calls land in one list
                // whichever path the exporter took.
                Builders.Returns("Attach", Builder.Object).Returns("Create", Builder.Object);
            }

            public Fake<IVirtualMachineBuilderFactory> Builders { get; } = new Fake<IVirtualMachineBuilderFactory>();

            public Fake<IVirtualMachineBuilder> Builder { get; } = new Fake<IVirtualMachineBuilder>();

            public IBitmap BlocksToCopy { get; private set; }

            public bool UseBuilderOfThisCore { get; set; }

            public IVirtualMachineExporter CreateExporter(Image image, IVirtualMachineLocation location)
            {
                // The volume metadata carries the Image's fake volume image, an empty disk list
                // and a default VolumeName.
                var volume = new Fake<IRecoveryPointVolumeMetadata>()
                    .Returns("get_VolumeImage", image.Object)
                    .Returns("get_Disks", new List<IDiskMetadata>())
                    .Returns("get_Name", new VolumeName());
                var storage = new Fake<IRecoveryPointStorageMetadata>().Returns("GetMetadataForVolumeImage", volume.Object);
                var storageFactory = new Fake<IRecoveryPointStorageMetadataFactory>().Returns("GetStorageMetadata", storage.Object);
                // args[1] is invoked as the default-value delegate of ReadSingleSettingOrDefault,
                // so every setting the exporter reads comes back as its default.
                var configuration = new Fake<IConfigurationService>().On("ReadSingleSettingOrDefault", args => ((Delegate)args[1]).DynamicInvoke());
                var builders = UseBuilderOfThisCore ? (IVirtualMachineBuilderFactory)new Replay.Common.Implementation.Virtualization.VirtualMachineBuilderFactory() : Builders.Object;

                // VolumeBlockExportSelectorFactory is the real one, so the choice between
                // allocated and changed blocks is made by production code rather than by a fake.
                var factory = new VirtualMachineExporterFactory(storageFactory.Object, builders, new VolumeBlockExportSelectorFactory(), null, null, null, null, null, null, null, null, null,
                    null, null, null, null, configuration.Object);
                // Description is copied from Name so that messages naming the location show 'vm1',
                // as the NotSupportedException test expects.
                location.Description = location.Name;
                // Passes one image, an empty job id and no cancellation; each test calls Prepare
                // itself.
                return factory.Create(new[] { image.Object }, location, new VirtualMachineParameters(), Guid.Empty, CancellationToken.None);
            }
        }

        /// <summary>
        /// A fake volume image with its own allocated and changed bitmaps, linked to an optional
        /// previous Image.
        /// </summary>
        private sealed class Image
        {
            public Image(string id, Image previous)
            {
                // The mount's get_VolumeImage handler reads Object lazily because Fake is assigned
                // only in the next statement. Allocated is already set, since property
                // initializers run before the constructor body.
                var mount = new Fake<IVolumeImageReadOnlyMount>().On("get_VolumeImage", _ => Object).Returns("GetAllocatedBlocks", Allocated);
                // GetChangedBlocksSince always returns Changed. It records the previous Image in
                // ChangedSince only when the argument is that image's fake object, and records
                // null for any other argument.
                Fake = new Fake<IVolumeImage>()
                    .Returns("get_Id", id)
                    .Returns("get_DisplayName", id)
                    .Returns("get_Metadata", new AgentMetadata())
                    .Returns("get_PreviousImage", previous == null ? null : previous.Object)
                    .Returns("MountReadOnly", mount.Object)
                    .On("GetChangedBlocksSince", args => { ChangedSince = previous != null && args[0] == previous.Object ? previous : null; return Changed; });
            }

            public Fake<IVolumeImage> Fake { get; private set; }

            public IVolumeImage Object
            {
                get { return Fake.Object; }
            }

            /// <summary>
            /// The tests compare both bitmaps by reference, never by content, so no bit in them is
            /// ever set.
            /// </summary>
            public IBitmap Allocated { get; } = new Bitmap(64UL, 4096U);

            public IBitmap Changed { get; } = new Bitmap(64UL, 4096U);

            public Image ChangedSince { get; private set; }
        }
    }
}
