using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    /// <summary>
    /// An agent refuses a snapshot because an earlier transfer is still open on it: <see cref="Id"/> is the id of
    /// that earlier snapshot, which the Core deletes before it asks again.
    /// </summary>
    [Serializable]
    public class TransferAlreadyActiveException : Exception
    {
        private const string IdKey = "Id";

        public TransferAlreadyActiveException()
        {
        }

        public TransferAlreadyActiveException(string message)
            : base(message)
        {
        }

        public TransferAlreadyActiveException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public TransferAlreadyActiveException(string message, string id)
            : base(message)
        {
            Id = id;
        }

        protected TransferAlreadyActiveException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Id = info.GetString(IdKey);
        }

        /// <summary>
        /// The id of the snapshot of the transfer still open.
        /// </summary>
        public string Id { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(IdKey, Id);
        }
    }
}
