/*
 * Holds one contiguous buffer of database pages together with their page numbers, page size,
 * server version and a header flag, and locates single pages inside that buffer. Offsets are
 * computed from the first entry of PagesNumbers, so the numbers must be ascending and consecutive
 * for a lookup to reach the right bytes. The block owns its buffer and releases it on Dispose,
 * after which page access through PagesData is no longer possible.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
	[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
		Justification = "That's correct")]
	public class EdbPagesBlock : IDisposable
	{
		public EdbPagesBlock(IBuffer<byte> pagesData, uint[] pagesNumbers, uint pageSize, ExchangeServerVersion edbVersion, bool containsHeaderPages)
		{
			PagesData = pagesData;
			PagesNumbers = pagesNumbers;
			PageSize = pageSize;
			// PagesCount is fixed at construction from the array length, and checkers report it as
			// progress.
			PagesCount = (uint) pagesNumbers.Length;
			EdbVersion = edbVersion;
			// The containsHeaderPages argument is stored under the name ContainsHeaderPageOnly.
			ContainsHeaderPageOnly = containsHeaderPages;
		}

		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
			Justification = "This is low-level data structure")]
		public IBuffer<byte> PagesData { get; private set; }

		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
			Justification = "This is low-level data structure")]
		public uint[] PagesNumbers { get; private set; }
		public uint PageSize { get; private set; }
		public uint PagesCount { get; private set; }
		public ExchangeServerVersion EdbVersion { get; private set; }
		public bool ContainsHeaderPageOnly { get; private set; }

		[SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
			Justification = "This is low-level data structure")]
		public byte[] GetPageData(uint pageIndex)
		{
			var offset = GetPageOffset(pageIndex);

			var buffer = new byte[PageSize];

			Array.Copy(PagesData.Block, offset, buffer, 0, PageSize);

			return buffer;
		}

		/// <summary>
		/// A page counts as empty when its first 20 bytes are all zero; the rest of the page is not
		/// examined.
		/// </summary>
		public bool IsPageEmpty(uint pageNumber)
		{
			const int PageHeaderSizeInBytes = 20;
			var offset = GetPageOffset(pageNumber);

			var isEmpty = true;
			for (var i = offset; i < offset + PageHeaderSizeInBytes; ++i)
			{
				if (PagesData.Block[i] != 0)
				{
					isEmpty = false;
					break;
				}
			}

			return isEmpty;
		}

		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
			Justification = "That's correct")]
		[SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "That's correct")]
		public void Dispose()
		{
			if (PagesData != null)
			{
				PagesData.Dispose();
				// Clearing the reference makes a second Dispose call do nothing.
				PagesData = null;
			}
		}

		/// <summary>
		/// Computes the offset as (pageNumber - first) * PageSize, so with numbers starting at 100
		/// and 32768-byte pages, page 102 sits at offset 65536. Throws ArgumentException when the
		/// number is not in this block.
		/// </summary>
		private uint GetPageOffset(uint pageNumber)
		{
			if (!PagesNumbers.Any(x => x == pageNumber))
			{
				throw new ArgumentException(ExchangeLocalization.PageIndexHasNotBeenFound, "pageNumber");
			}

			var first = PagesNumbers.First();

			var offset = ((pageNumber - first) * PageSize);

			return offset;
		}
	}
}
