namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A folder of the inventory.
    /// </summary>
    public class EsxFolder : EsxObjectBase
    {
        public EsxFolder(string id, string name, string parentId, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
        }
    }
}
