namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Named metadata stored with a volume image (each value serialized on its own).
    /// </summary>
    [Serializable]
    [CollectionDataContract]
    public class CustomMetadataDictionary : Dictionary<string, object>
    {
        public CustomMetadataDictionary()
        {
        }

        protected CustomMetadataDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets the value stored under the name, or the default of <typeparamref name="T"/> when there is none.
        /// </summary>
        public T GetValue<T>(string name)
        {
            object value;
            return TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }
    }
}
