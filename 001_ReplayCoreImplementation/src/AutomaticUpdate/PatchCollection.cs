/*
 * A Collection of Patch items, either empty or wrapping a given list; PatchDetector returns its
 * results in it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Core.Implementation.AutomaticUpdate
{
    public class PatchCollection : Collection<Patch>
    {
        public PatchCollection()
        {
        }

        public PatchCollection(IList<Patch> patches)
            : base(patches)
        {
        }
    }
}
