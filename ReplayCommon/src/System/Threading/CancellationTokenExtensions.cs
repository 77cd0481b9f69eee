namespace System.Threading
{
    /// <summary>
    /// Helpers for cancellation tokens.
    /// </summary>
    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// A new source whose token is canceled when this token is canceled or when the source itself is canceled.
        /// The caller disposes it.
        /// </summary>
        public static CancellationTokenSource CreateLinkedSource(this CancellationToken cancellationToken)
        {
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
    }
}
