/*
 * A trie keyed by uint path segments that holds value providers, with paired reader and writer
 * enter and exit calls.
 */
using Replay.Core.Implementation.Snmp.Utility;

namespace Replay.Core.Implementation.Snmp.Store
{
	public interface ISnmpTrie : ITrie<uint, ISnmpDataObjectProvider>
	{
		void EnterReader();

		void ExitReader();

		void EnterWriter();

		void ExitWriter();
	}
}
