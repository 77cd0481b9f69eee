/*
 * A generic trie in which each node maps keys to child nodes, and a path of keys addresses one
 * node. Members find, create, insert, delete or clear nodes along such paths.
 */
using System.Collections.Generic;
namespace Replay.Core.Implementation.Snmp.Utility
{
	public interface ITrie<TKey, TValue>
	{
		IDictionary<TKey, ITrie<TKey, TValue>> Children { get; }

		/// <exception cref="KeyNotFoundException"/>
		/// <exception cref="TrieStateException"/>
		TValue Value { get; set; }

		/// <exception cref="TrieStateException"/>
		bool IsLeaf { get; }

		ITrie<TKey, TValue> Find(IEnumerable<TKey> path);

		ITrie<TKey, TValue> FindOrCreate(IEnumerable<TKey> path);

		ITrie<TKey, TValue> FindOrCreate(TKey key);

		/// <summary>
		/// Returns the next leaf paired with its full key path, so the caller gets both the address
		/// and the node.
		/// </summary>
		KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>> FindNextLeaf(IEnumerable<TKey> path);

		ITrie<TKey, TValue> Insert(IEnumerable<TKey> path, TValue value);

		ITrie<TKey, TValue> Insert(TKey key, TValue value);

		void Insert(IEnumerable<TKey> path, ITrie<TKey, TValue> trie);

		void Delete(IEnumerable<TKey> path);

		void Delete(TKey key);

		void Clear();
	}
}
