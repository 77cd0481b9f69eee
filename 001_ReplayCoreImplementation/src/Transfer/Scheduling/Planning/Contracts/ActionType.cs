/*
 * The kind of action a transfers plan carries in its Info.ActionType.
 */
namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts
{
    public enum ActionType
    {
        Resume,
        Request,
        Deactivate
    }
}
