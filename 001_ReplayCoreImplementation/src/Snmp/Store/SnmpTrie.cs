using System.Threading;
using Replay.Core.Implementation.Snmp.Utility;

namespace Replay.Core.Implementation.Snmp.Store
{
	/// <summary>
	/// The tree of the SNMP objects by identifier, with a reader/writer lock.
	/// </summary>
	public class SnmpTrie : Trie<uint, ISnmpDataObjectProvider>, ISnmpTrie
	{
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		public void EnterReader()
		{
			_lock.EnterReadLock();
		}

		public void ExitReader()
		{
			_lock.ExitReadLock();
		}

		public void EnterWriter()
		{
			_lock.EnterWriteLock();
		}

		public void ExitWriter()
		{
			_lock.ExitWriteLock();
		}
	}
}
