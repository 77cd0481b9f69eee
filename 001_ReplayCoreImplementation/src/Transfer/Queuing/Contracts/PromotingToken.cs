/*
 * Carries the set of promotion flags that a queued transfer should gain, and compares tokens by
 * that flag value, so two tokens with the same flags are equal and hash alike. The nested subtype
 * marks the result where no promotion applies. It holds None, but its own Equals answers true only
 * for other instances of that subtype.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    public class PromotingToken
    {
        public PromotingToken(PromotingTypes to)
        {
            To = to;
        }

        public PromotingTypes To { get; private set; }

        public override string ToString()
        {
            return "promote to " + To.ToString();
        }

        public override bool Equals(object obj)
        {
            var token = obj as PromotingToken;
            return token != null && To == token.To;
        }

        public override int GetHashCode()
        {
            // The hash is just the flag value, which matches Equals comparing only To.
            return (int) To;
        }

        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "In this case, it must be so.")]
        public class CannotBePromoted : PromotingToken
        {
            public CannotBePromoted()
                : base(PromotingTypes.None)
            {
            }

            public override string ToString()
            {
                return "cannot be promoted";
            }

            public override bool Equals(object obj)
            {
                // This ignores To, so any two CannotBePromoted instances are equal.
                return obj is CannotBePromoted;
            }

            public override int GetHashCode()
            {
                // A constant hash fits because all instances of this subtype compare equal.
                return 42;
            }
        }
    }
}
