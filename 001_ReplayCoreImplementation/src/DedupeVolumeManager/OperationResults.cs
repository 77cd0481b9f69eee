/*
 * Three results of batch dedupe volume operations, each adding a byte buffer of keys to the record
 * ids, record count, state and buffer-ownership flag held by VolumeOperationResult. Describe
 * builds a culture-invariant log line from the count and a list formatted from result codes and
 * record ids. Disposal frees Keys only when the result owns its buffers, then always hands off to
 * the base.
 */
using System;
using System.Globalization;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
	using Common.Containers.Contracts.Buffers;
	using Contracts.DedupeVolumeManager;

	internal sealed class IncrementRefsResult : VolumeOperationResult, IIncrementRefsResult
	{
		/// <summary>
		/// Unlike the other two results, keys is not null-checked here, so Keys may be null;
		/// Dispose allows for that.
		/// </summary>
		public IncrementRefsResult(
			IBuffer<ulong> recordIds,
			IBuffer<byte> keys,
			uint recordCount,
			object state, bool freeBuffersOnDispose)
			: base(recordIds, recordCount, state, freeBuffersOnDispose)
		{
			Keys = keys;
		}

		/// <summary>
		/// The internal setter lets code in this assembly replace the buffer after construction;
		/// Dispose frees whichever buffer is current.
		/// </summary>
		public IBuffer<byte> Keys { get; internal set; }


		public override string Describe()
		{
			return string.Format(CultureInfo.InvariantCulture, "Increment refs; {0} records; record IDs {1}",
				RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// Keys is freed only on explicit disposal, and only if this result owns its
				// buffers; a finalizer call leaves it alone.
				if ((disposing) && FreeBuffersOnDispose)
				{
					if (Keys != null)
					{
						Keys.Dispose();
					}
				}
			}
			finally
			{
				// Placed in finally so that base disposal still runs even if Keys.Dispose throws.
				base.Dispose(disposing);
			}
		}
	}
}
namespace Replay.Core.Implementation.DedupeVolumeManager
{
	using Common.Containers.Contracts.Buffers;
	using Contracts.DedupeVolumeManager;

	internal sealed class MatchKeysResult : VolumeOperationResult, IMatchKeysResult
	{
		public MatchKeysResult(IBuffer<byte> keys, IBuffer<ulong> recordIds, uint recordCount, object state, bool freeBuffersOnDispose)
			: base(recordIds, recordCount, state, freeBuffersOnDispose)
		{
			// Keys is required here; a null buffer fails construction before Keys is set.
			if (keys == null)
			{
				throw new ArgumentNullException("keys");
			}

			Keys = keys;
		}

		public IBuffer<byte> Keys { get; internal set; }

		public override string Describe()
		{
			return string.Format(CultureInfo.InvariantCulture, "Match Keys; {0} records; record IDs {1}",
				RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if ((disposing) && FreeBuffersOnDispose)
				{
					if (Keys != null)
					{
						Keys.Dispose();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
namespace Replay.Core.Implementation.DedupeVolumeManager
{
	using Common.Containers.Contracts.Buffers;
	using Contracts.DedupeVolumeManager;

	internal sealed class ReadKeysResult : VolumeOperationResult, IReadKeysResult
	{
		public ReadKeysResult(IBuffer<ulong> recordIds, IBuffer<byte> keys, uint recordCount, object state, bool freeBuffersOnDispose)
			: base(recordIds, recordCount, state, freeBuffersOnDispose)
		{
			// Same requirement as MatchKeysResult: null keys throw ArgumentNullException.
			if (keys == null)
			{
				throw new ArgumentNullException("keys");
			}

			Keys = keys;
		}
		
		public IBuffer<byte> Keys { get; internal set; }

		public override string Describe()
		{
			return string.Format(CultureInfo.InvariantCulture, "Read Records; {0} records; record IDs {1}",
				RecordCount, FormatList(ResultCodes, RecordIds, RecordCount));
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if ((disposing) && FreeBuffersOnDispose)
				{
					if (Keys != null)
					{
						Keys.Dispose();
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
