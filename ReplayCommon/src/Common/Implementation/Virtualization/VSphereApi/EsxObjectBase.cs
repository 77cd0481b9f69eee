using System;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Base of the inventory objects a server keeps: id, name and parent, and the server's dictionary of all
    /// objects to walk up the inventory.
    /// </summary>
    public abstract class EsxObjectBase : IEsxObject
    {
        protected EsxObjectBase(string id, string name, string parentId, IEsxObjectsDictionary<EsxObjectBase> allObjects)
        {
            Id = id;
            Name = name;
            ParentId = parentId;
            AllObjects = allObjects;
        }

        public string Id { get; private set; }

        public string Name { get; protected set; }

        public string ParentId { get; protected set; }

        protected IEsxObjectsDictionary<EsxObjectBase> AllObjects { get; private set; }

        public bool IsDescendantOf(IEsxObject ancestor)
        {
            if (ancestor == null)
            {
                return false;
            }

            // Walks up the parents; the visited set stops the walk on a broken (cyclic) inventory.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parentId = ParentId;
            while (!string.IsNullOrEmpty(parentId) && visited.Add(parentId))
            {
                if (string.Equals(parentId, ancestor.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                EsxObjectBase parent;
                if (AllObjects == null || !AllObjects.TryGetValue(parentId, out parent))
                {
                    return false;
                }

                parentId = parent.ParentId;
            }

            return false;
        }

        public override string ToString()
        {
            return Name + " (" + Id + ")";
        }
    }
}
