namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The store of the inventory objects that a server reads; handed to the server when it is created.
    /// </summary>
    public class EsxObjectsStorage : EsxObjectsDictionary
    {
    }
}
