/*
 * Wraps report rows in a Collection; Items has a private setter, so its instance never changes
 * after construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Replay.Reporting.Contracts
{
    /// <summary>
    /// The rows of a report.
    /// </summary>
    public class ReportData<TItem>
    {
        public ReportData()
        {
            Items = new Collection<TItem>();
        }

        public ReportData(TItem item)
            : this(new[] { item })
        {
        }

        public ReportData(IEnumerable<TItem> items)
        {
            // Copies the items into a new list, so later changes to the source don't reach Items;
            // a null sequence throws.
            Items = new Collection<TItem>(new List<TItem>(items));
        }

        public Collection<TItem> Items { get; private set; }
    }
}
