/*
 * Bundles the paging, ordering and projection settings for reading TRecord records as TOutput;
 * Skip and Take are nullable so either can be left unset.
 */
using System;
using System.Linq.Expressions;

namespace Replay.Core.Implementation.Storage
{
    public class FetchOptions<TRecord, TOutput>
    {
        public int? Skip { get; set; }

        public int? Take { get; set; }

		public Expression<Func<TRecord, object>> OrderByKeyId { get; set; }

        public OrderByDirection OrderByDirection { get; set; }

        public Expression<Func<TRecord, TOutput>> Projection { get; set; }
    }
}
