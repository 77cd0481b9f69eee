/*
 * Keeps SNMP objects in a trie keyed by the nodes of their identifiers, each holding a provider
 * that reads the value when asked. Register takes the write lock itself. GetValue and GetNext take
 * no lock; EnterReader and ExitReader let callers hold the read lock around them.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Exceptions;

namespace Replay.Core.Implementation.Snmp.Store
{
	/// <summary>
	/// The SNMP objects the agent answers for. GET needs an exact identifier of a leaf; GET-NEXT
	/// gives the first leaf after the identifier.
	/// </summary>
	public class SnmpDataObjectStore : ISnmpDataObjectStore
	{
		private readonly ISnmpTrie _trie;

		public SnmpDataObjectStore(ISnmpTrie trie)
		{
			_trie = trie;
		}

		public void Register(SnmpObjectIdentifier id, Func<ISnmpDataObject> valueGetter)
		{
			_trie.EnterWriter();
			try
			{
				// Registering an identifier a second time replaces its provider.
				_trie.Insert(id.Nodes, new SnmpDataObjectProvider(valueGetter));
			}
			finally
			{
				_trie.ExitWriter();
			}
		}

		public ISnmpDataObject GetValue(SnmpObjectIdentifier id)
		{
			var node = _trie.Find(id.Nodes);
			// A node with children is never answered, even if it holds a value. For example,
			// asking for 1.3.6.1.2.1.1 finds an inner node and throws.
			if (node == null || !node.IsLeaf || node.Value == null)
			{
				throw new SnmpDataObjectStoreNotFoundException(string.Format("No object {0}", id));
			}
			return node.Value.Value;
		}

		public KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> GetNext(SnmpObjectIdentifier id)
		{
			var next = _trie.FindNextLeaf(id.Nodes);
			if (next.Key == null || next.Value == null || next.Value.Value == null)
			{
				throw new SnmpDataObjectStoreNotFoundException(string.Format("No object after {0}", id));
			}
			// The chain is trie node, then provider, then a data object read at this moment.
			return new KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>(new SnmpObjectIdentifier(next.Key), next.Value.Value.Value);
		}

		public void EnterReader()
		{
			_trie.EnterReader();
		}

		public void ExitReader()
		{
			_trie.ExitReader();
		}
	}
}
