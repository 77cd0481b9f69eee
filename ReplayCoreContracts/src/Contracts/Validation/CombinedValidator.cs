/*
 * Joins two validators into one, which lets ValidatorBase.Combine build chains of any length:
 * A.Combine(B).Combine(C) nests as Combined(Combined(A, B), C).
 */
using System;

namespace Replay.Core.Contracts.Validation
{
    /// <summary>
    /// Two validators run one after the other (see <see cref="ValidatorBase.Combine"/>).
    /// </summary>
    public sealed class CombinedValidator : ValidatorBase
    {
        private readonly ValidatorBase _first;
        private readonly ValidatorBase _second;

        /// <summary>
        /// Both parts are required, so Validate never has to check for null.
        /// </summary>
        public CombinedValidator(ValidatorBase first, ValidatorBase second)
        {
            if (first == null)
            {
                throw new ArgumentNullException("first");
            }

            if (second == null)
            {
                throw new ArgumentNullException("second");
            }

            _first = first;
            _second = second;
        }

        public override void Validate()
        {
            // An exception from the first validator stops the second from running.
            _first.Validate();
            _second.Validate();
        }
    }
}
