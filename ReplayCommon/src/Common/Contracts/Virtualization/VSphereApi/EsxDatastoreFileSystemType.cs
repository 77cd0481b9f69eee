namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// Kind of the file system of a datastore (the datastore summary's type).
    /// </summary>
    public enum EsxDatastoreFileSystemType
    {
        Unknown,

        Vmfs,

        Nfs,

        Nfs41,

        Cifs,

        Vsan,

        Vvol,

        Pmem
    }
}
