/*
 * Checks the private static grouping used when relocating volume images, calling it through
 * reflection. Each image is a remoting proxy that answers only its creation time. Groups are runs
 * of consecutive images with the same time, taken in input order, so an equal time seen again
 * later does not rejoin an earlier group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.O3E.Relocating;
using Xunit;

namespace Replay.Core.Tests.O3E
{
    /// <summary>
    /// Tiering: the volume images of one recovery point (one creation time) are relocated together; the groups are
    /// the runs of equal creation times in the order given.
    /// </summary>
    public class VolumesRelocationGroupingTests
    {
        [Fact]
        public void VolumeImagesOfOneRecoveryPointFormOneGroup()
        {
            var first = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var second = first.AddHours(1);

            // Two images share the first time and one has the second, giving groups of sizes 2 and
            // 1.
            var groups = Group(Image(first), Image(first), Image(second));

            Assert.Equal(new[] { 2, 1 }, groups.Select(g => g.Count).ToArray());
        }

        [Fact]
        public void AnEarlierTimeAfterALaterOneStartsANewGroup()
        {
            var a = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
            var b = a.AddHours(1);

            // Times a, b, a give three groups, because grouping follows consecutive runs, not
            // distinct values.
            var groups = Group(Image(a), Image(b), Image(a));

            Assert.Equal(3, groups.Count);
        }

        private static List<IList<IVolumeImage>> Group(params IVolumeImage[] images)
        {
            MethodInfo method = typeof(VolumesRelocationWorkerBase).GetMethod("GroupVolumeImagesByCreationTime", BindingFlags.NonPublic | BindingFlags.Static);
            // The method expects a list of images and returns its groups as a sequence, which is
            // materialized here so it can be counted.
            return ((IEnumerable<IList<IVolumeImage>>)method.Invoke(null, new object[] { images.ToList() })).ToList();
        }

        private static IVolumeImage Image(DateTime created)
        {
            return (IVolumeImage)new FakeImage(created).GetTransparentProxy();
        }

        /// <summary>
        /// Implements the whole interface through a proxy instead of a class: every member call
        /// arrives here as a message.
        /// </summary>
        private sealed class FakeImage : RealProxy
        {
            private readonly DateTime _created;

            public FakeImage(DateTime created) : base(typeof(IVolumeImage))
            {
                _created = created;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                object result = null;
                // Only the creation-time getter returns real data; the grouping depends on nothing
                // else.
                if (method.Name == "get_UtcCreatedTimestamp")
                {
                    result = _created;
                }
                else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                {
                    result = Activator.CreateInstance(method.ReturnType);
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
