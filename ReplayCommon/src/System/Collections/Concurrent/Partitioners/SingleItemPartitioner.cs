namespace System.Collections.Concurrent.Partitioners
{
    using System.Collections.Generic;

    /// <summary>
    /// Partitions a sequence so that each worker takes one item at a time (nothing is buffered ahead), so a slow
    /// item never holds back the items behind it.
    /// </summary>
    public static class SingleItemPartitioner
    {
        public static OrderablePartitioner<T> Create<T>(IEnumerable<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            return Partitioner.Create(source, EnumerablePartitionerOptions.NoBuffering);
        }
    }
}
