// Stand-in for the native dedupe volume manager engine, which can't be had here.
namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// Called when an asynchronous record operation of a volume has finished.
    /// </summary>
    public delegate void OperationCompletion(DedupeVolume volume, object operationData);
}
