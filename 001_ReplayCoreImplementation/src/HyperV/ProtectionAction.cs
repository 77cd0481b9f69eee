/*
 * Three values naming a protection action: none, pause or resume.
 */
namespace Replay.Core.Implementation.HyperV
{
	internal enum ProtectionAction
	{
		None,
		PauseProtection,
		ResumeProtection
	}
}
