using System.IO;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Deep copies of data contracts: written with the data contract serializer and read back.
    /// </summary>
    public static class DataContractCloning
    {
        /// <summary>
        /// A copy of the object that shares nothing with it; null gives null.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
            {
                return default(T);
            }

            var serializer = new DataContractSerializer(source.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
