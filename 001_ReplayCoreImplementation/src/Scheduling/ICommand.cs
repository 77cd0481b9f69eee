/*
 * A unit of work that runs through a single parameterless call.
 */
namespace Replay.Core.Implementation.Scheduling
{
	public interface ICommand
	{
		void Execute();
	}
}
