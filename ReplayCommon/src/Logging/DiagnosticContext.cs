using System;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Logging
{
    /// <summary>
    /// The nested context of the current flow of work (thread or async flow) that log entries carry.
    /// </summary>
    internal static class DiagnosticContext
    {
        private static readonly AsyncLocal<Node> Current = new AsyncLocal<Node>();

        public static IDisposable Push(string item)
        {
            var previous = Current.Value;
            Current.Value = new Node(item, previous);
            return new Pop(previous);
        }

        /// <summary>
        /// The context, outermost first, or null when there is none.
        /// </summary>
        public static string Describe()
        {
            var items = new List<string>();
            for (var node = Current.Value; node != null; node = node.Parent)
            {
                items.Insert(0, node.Item);
            }

            return items.Count == 0 ? null : string.Join(" > ", items);
        }

        private sealed class Node
        {
            public Node(string item, Node parent)
            {
                Item = item;
                Parent = parent;
            }

            public string Item { get; private set; }

            public Node Parent { get; private set; }
        }

        private sealed class Pop : IDisposable
        {
            private readonly Node _previous;

            public Pop(Node previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                Current.Value = _previous;
            }
        }
    }
}
