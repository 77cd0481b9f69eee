/*
 * Adapts a subclass's next-time calculation to IEnumerator<DateTime>: each MoveNext asks for the
 * next time relative to the clock and exposes it as Current.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Scheduling.Planning
{
	public abstract class PlanBase : IEnumerator<DateTime>
	{
		private Boolean _isDisposed;

		public bool MoveNext()
		{
			// Once disposed, enumeration ends with Current set to MaxValue.
			if (_isDisposed)
			{
				Current = DateTime.MaxValue;
				return false;
			}

			DateTime nextPlannedTime;

			// The benchmark is the clock, not the previous Current.
			if (TryCalculateNextPlannedTime(DateTime.Now, out nextPlannedTime))
			{
				Current = nextPlannedTime;
				return true;
			}

			return false;
		}

		public virtual void Reset()
		{
			throw new NotSupportedException();
		}

		public DateTime Current { get; private set; }

		object IEnumerator.Current =>Current;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract Boolean TryCalculateNextPlannedTime(DateTime benchmark, out DateTime nextActionTime);

		protected virtual void Dispose(Boolean disposing)
		{
			_isDisposed = true;
		}

		~PlanBase()
		{
			Dispose(false);
		}
	}
}
