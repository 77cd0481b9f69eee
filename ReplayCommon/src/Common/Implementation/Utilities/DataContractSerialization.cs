using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Data contract objects kept as files in a cloud container, written and read as the local archive files are
    /// (the data contract serializer's XML).
    /// </summary>
    public static class DataContractSerialization
    {
        public static T ContractObjectFromCloud<T>(string path, ICloudProvider provider, string containerName)
        {
            using (var stream = provider.GetReader(containerName, path, CancellationToken.None))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static void ContractObjectToCloud<T>(T item, string path, ICloudProvider provider, string containerName, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var stream = provider.GetWriter(containerName, path, cancellationToken, null))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, item);
            }
        }
    }
}
