namespace Replay.Common.Contracts.Export
{
    /// <summary>
    /// Something that runs its virtual disk library work in the proxy process it names.
    /// </summary>
    public interface IVMProxyProcessDescriptor
    {
        VMProxyProcessDescription ProxyProcessDescription { get; set; }
    }
}
