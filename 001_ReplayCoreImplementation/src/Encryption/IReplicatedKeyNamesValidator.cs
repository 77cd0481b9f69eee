/*
 * Declares a boolean check that compares a current key name with an incoming one.
 */
namespace Replay.Core.Implementation.Encryption
{
    public interface IReplicatedKeyNamesValidator
    {
        bool HasKeyNameRepeatingHostName(string currentName, string incomingName);
    }
}
