/*
 * Identifies a mount by its id and mount parameters so requests can serve as dictionary keys. Two
 * requests with the same id, number, id length, flags and start number compare equal and hash
 * alike.
 */
namespace Replay.Core.Implementation.ReplayEngine
{
    using Common.Implementation.ReplayEngine.Message;
    using Common.Implementation.Sockets;

    public class MountRequest
    {
        public string Id { get; set; }
        public MountVolumeImage MountParameters { get; set; }

        public override int GetHashCode()
        {
            // Id and MountParameters must be non-null here, or hashing throws.
            return Id.GetHashCode() ^ GetHashCode(MountParameters);
        }

        public override bool Equals(object obj)
        {
            var mountRequest = obj as MountRequest;
            if (mountRequest == null)
            {
                return false;
            }

            var reference =  this;
            // Compares exactly the fields the hash uses, so equal requests always land under the
            // same key.
            return reference.Id == mountRequest.Id &&
                   reference.MountParameters.Number == mountRequest.MountParameters.Number &&
                   reference.MountParameters.IdLength == mountRequest.MountParameters.IdLength &&
                   reference.MountParameters.Flags == mountRequest.MountParameters.Flags &&
                   reference.MountParameters.StartNumber == mountRequest.MountParameters.StartNumber;
        }

        public static bool operator ==(MountRequest left, MountRequest right)
        {
            // The casts to object avoid recursing into this operator: two nulls are equal, and a
            // single null is not.
            if ((object)left == null || (object)right == null)
            {
                return (object)left == (object)right;
            }

            return left.Equals(right);
        }

        public static bool operator !=(MountRequest left, MountRequest right)
        {
            return !(left == right);
        }

        private static int GetHashCode(MountVolumeImage mvi)
        {
            // Number and StartNumber pass through SocketsApi.NetworkToHostOrder before hashing,
            // while Equals compares them as stored.
            return SocketsApi.NetworkToHostOrder(mvi.Number).GetHashCode() ^
                   mvi.IdLength.GetHashCode() ^
                   mvi.Flags.GetHashCode() ^
                   SocketsApi.NetworkToHostOrder(mvi.StartNumber).GetHashCode();
        }
    }
}
