/*
 * Stores values along key paths with each node's children in a sorted dictionary. Inserting
 * creates any missing nodes, and deleting removes a whole subtree. FindNextLeaf walks the children
 * in order to give SNMP GET-NEXT its successor: subtrees before the path are skipped, the branch
 * that matches the path is followed, and the first leaf of the next greater branch is taken.
 */
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.Snmp.Utility
{
	/// <summary>
	/// A trie whose children are kept in key order, so leaves are visited in lexicographic order of
	/// their paths (the order of SNMP object identifiers).
	/// </summary>
	public class Trie<TKey, TValue> : ITrie<TKey, TValue>
	{
		/// <summary>
		/// Ordered by the default comparer of TKey, which gives the visiting order FindNextLeaf
		/// depends on.
		/// </summary>
		private readonly SortedDictionary<TKey, ITrie<TKey, TValue>> _children = new SortedDictionary<TKey, ITrie<TKey, TValue>>();

		public IDictionary<TKey, ITrie<TKey, TValue>> Children
		{
			get { return _children; }
		}

		public TValue Value { get; set; }

		/// <summary>
		/// Leafness depends only on children, so a node with a value gains children and stops being
		/// a leaf.
		/// </summary>
		public bool IsLeaf
		{
			get { return _children.Count == 0; }
		}

		public ITrie<TKey, TValue> Find(IEnumerable<TKey> path)
		{
			ITrie<TKey, TValue> node = this;
			foreach (var key in path)
			{
				ITrie<TKey, TValue> child;
				if (!node.Children.TryGetValue(key, out child))
				{
					return null;
				}
				node = child;
			}
			return node;
		}

		public ITrie<TKey, TValue> FindOrCreate(IEnumerable<TKey> path)
		{
			ITrie<TKey, TValue> node = this;
			foreach (var key in path)
			{
				// Existing nodes along the path are kept; only missing ones are created.
				node = node.FindOrCreate(key);
			}
			return node;
		}

		public ITrie<TKey, TValue> FindOrCreate(TKey key)
		{
			ITrie<TKey, TValue> child;
			if (!_children.TryGetValue(key, out child))
			{
				child = CreateNode();
				_children.Add(key, child);
			}
			return child;
		}

		/// <summary>
		/// The first leaf whose path comes after the given path; the key is null when there is none.
		/// </summary>
		public KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>> FindNextLeaf(IEnumerable<TKey> path)
		{
			// The path is copied to a list so the recursion can index it by depth.
			var result = FindNextLeaf(this, path.ToList(), 0, new List<TKey>());
			return result ?? new KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>>(null, null);
		}

		public ITrie<TKey, TValue> Insert(IEnumerable<TKey> path, TValue value)
		{
			// An existing node keeps its children, and only its value is replaced.
			var node = FindOrCreate(path);
			node.Value = value;
			return node;
		}

		public ITrie<TKey, TValue> Insert(TKey key, TValue value)
		{
			var node = FindOrCreate(key);
			node.Value = value;
			return node;
		}

		public void Insert(IEnumerable<TKey> path, ITrie<TKey, TValue> trie)
		{
			var keys = path.ToList();
			if (keys.Count == 0)
			{
				return;
			}
			// Replaces any subtree already under the last key. An empty path changes nothing.
			var parent = FindOrCreate(keys.Take(keys.Count - 1));
			parent.Children[keys[keys.Count - 1]] = trie;
		}

		public void Delete(IEnumerable<TKey> path)
		{
			var keys = path.ToList();
			if (keys.Count == 0)
			{
				return;
			}
			// A missing parent makes this a no-op; otherwise the whole subtree under the last key
			// is removed.
			var parent = Find(keys.Take(keys.Count - 1));
			if (parent != null)
			{
				parent.Children.Remove(keys[keys.Count - 1]);
			}
		}

		public void Delete(TKey key)
		{
			_children.Remove(key);
		}

		public void Clear()
		{
			_children.Clear();
			Value = default(TValue);
		}

		/// <summary>
		/// Nodes created by FindOrCreate come from here, so a subclass can choose the type of its
		/// descendants.
		/// </summary>
		protected virtual ITrie<TKey, TValue> CreateNode()
		{
			return new Trie<TKey, TValue>();
		}

		/// <summary>
		/// Example with leaves 1.1 and 1.3. For path 1.1, child 1 matches and is followed; at depth
		/// 1, child 1 matches but is a leaf, so it is skipped, and child 3 gives 1.3. For path 1.2,
		/// child 1 sorts below 2 and is skipped, and child 3 gives 1.3. For path 1, the path is
		/// exhausted at depth 1, so the first leaf 1.1 is returned.
		/// </summary>
		private static KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>>? FindNextLeaf(ITrie<TKey, TValue> node, IList<TKey> path, int depth, List<TKey> prefix)
		{
			var comparer = Comparer<TKey>.Default;
			foreach (var child in node.Children)
			{
				var onPath = depth < path.Count;
				if (onPath && comparer.Compare(child.Key, path[depth]) < 0)
				{
					continue;
				}
				prefix.Add(child.Key);
				KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>>? found;
				if (onPath && comparer.Compare(child.Key, path[depth]) == 0)
				{
					// Same branch as the path: only what lies strictly after the path counts.
					found = child.Value.IsLeaf ? null : FindNextLeaf(child.Value, path, depth + 1, prefix);
				}
				else
				{
					found = FirstLeaf(child.Value, prefix);
				}
				if (found != null)
				{
					return found;
				}
				// prefix is one shared list, so the key is removed again before trying the next
				// sibling.
				prefix.RemoveAt(prefix.Count - 1);
			}
			return null;
		}

		private static KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>>? FirstLeaf(ITrie<TKey, TValue> node, List<TKey> prefix)
		{
			if (node.IsLeaf)
			{
				// A copy is returned because prefix keeps changing as the search backtracks.
				return new KeyValuePair<IEnumerable<TKey>, ITrie<TKey, TValue>>(prefix.ToList(), node);
			}
			foreach (var child in node.Children)
			{
				prefix.Add(child.Key);
				var found = FirstLeaf(child.Value, prefix);
				if (found != null)
				{
					return found;
				}
				prefix.RemoveAt(prefix.Count - 1);
			}
			return null;
		}
	}
}
