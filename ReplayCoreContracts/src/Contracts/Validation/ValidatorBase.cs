namespace Replay.Core.Contracts.Validation
{
    /// <summary>
    /// One check of a request or setting: <see cref="Validate"/> throws when it fails.
    /// Validators chain with <see cref="Combine"/>.
    /// </summary>
    public abstract class ValidatorBase
    {
        /// <summary>
        /// Runs the check; throws an exception that tells what is wrong when it fails.
        /// </summary>
        public virtual void Validate()
        {
        }

        /// <summary>
        /// A validator that runs this one and then <paramref name="next"/>; the first failure ends it.
        /// </summary>
        public ValidatorBase Combine(ValidatorBase next)
        {
            if (next == null)
            {
                return this;
            }

            return new CombinedValidator(this, next);
        }
    }
}
