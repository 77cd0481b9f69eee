/*
 * Runs many date plans against one external clock. Plans sit in a list sorted by their Current
 * time. Each tick from arrowOfTime takes every item due at or before the tick, advances its plan,
 * tells the item's own observer the fired and next times, and reinserts the item while its plan
 * still has times. All responses of one tick are also published together as a batch on
 * MultiResponse, and list changes happen under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Replay.Core.Contracts.Scheduling;
using Replay.Core.Implementation.Utilities;
using Replay.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Scheduling
{
	public sealed class Schedule<TUserData> : ISchedule<TUserData>
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		#region ScheduleItem class

		/// <summary>
		/// One registered plan; CreateResponse keeps the derived user-data type, so batch entries
		/// can later be filtered by it.
		/// </summary>
		private class ScheduleItem
		{
			public IEnumerator<DateTime> Plan { get; set; }

			public IObserver<Tuple<DateTime?, DateTime?>> Observer { get; set; }

			public TUserData UserData { get; set; }

			public Func<DateTime?, DateTime?, IScheduleResponse<TUserData>> CreateResponse { get; set; }
		}

		#endregion

		private readonly IScheduler _responseScheduler;
		/// <summary>
		/// Sorted ascending by Plan.Current in UTC and guarded by _lock; TimeElapsed depends on
		/// this order to take only a prefix.
		/// </summary>
		private readonly List<ScheduleItem> _sortedScheduleItems = new List<ScheduleItem>();
		private readonly Object _lock = new Object();
		private Subject<IEnumerable<IScheduleResponse<TUserData>>> _multiResponse = new Subject<IEnumerable<IScheduleResponse<TUserData>>>();
		private IDisposable _arrowOfTimeSubscription;

		public Schedule(IObservable<DateTime> arrowOfTime, IScheduler responseScheduler)
		{
			_responseScheduler = responseScheduler;
			// Ticks start flowing at construction and find an empty list until a plan is added.
			_arrowOfTimeSubscription = arrowOfTime.Subscribe(TimeElapsed);
		}

		public IObservable<IEnumerable<IScheduleResponse<TUserData>>> MultiResponse
		{
			// Each read builds a new pipeline that delivers on the response scheduler, with a
			// logging handler given to ObserveSafe.
			get { return _multiResponse.ObserveOn(_responseScheduler).ObserveSafe(exception => _logger.ErrorException(exception, "Exception in schedule response handler")); }
		}

		public IObservable<IEnumerable<IScheduleResponse<TDerivedUserData>>> MultiResponseOfType<TDerivedUserData>()
		{
			// Batches left with no response of the derived type are dropped.
			return MultiResponse.Select(x => x.OfType<IScheduleResponse<TDerivedUserData>>()).Where(x => x.Any()).ObserveSafe(exception => _logger.ErrorException(exception, "Exception in schedule response handler"));
		}

		public IDisposable AddPlan<TDerivedUserData>(IEnumerator<DateTime> plan, TDerivedUserData userData, IObserver<IScheduleResponse<TDerivedUserData>> planObserver) where TDerivedUserData : TUserData
		{
			IObserver<Tuple<DateTime?, DateTime?>> observer = Observer.Create<Tuple<DateTime?, DateTime?>>(currentAndNextPlannedTime => planObserver.OnNext(new ScheduleResponse<TDerivedUserData>(userData, currentAndNextPlannedTime.Item1, currentAndNextPlannedTime.Item2)), planObserver.OnError, planObserver.OnCompleted);
			IDisposable disposable = AddPlanInternal(plan, userData, observer);
			// AddPlanInternal has already advanced the plan, so this first response carries no
			// current time and the first planned time as next.
			planObserver.OnNext(new ScheduleResponse<TDerivedUserData>(userData, null, plan.Current));
			return disposable;
		}

		public IDisposable AddPlan<TDerivedUserData>(IEnumerator<DateTime> plan, TDerivedUserData userData)
			where TDerivedUserData : TUserData
		{
			// A no-op observer, so such a plan is seen only through MultiResponse.
			return AddPlanInternal(plan, userData, Observer.Create<Tuple<DateTime?, DateTime?>>(_ => { }, _ => { }, () => { }));
		}

		public void Dispose()
		{
			if (_multiResponse != null)
			{
				_multiResponse.OnCompleted();
				_multiResponse.Dispose();
				_multiResponse = null;
			}

			if (_arrowOfTimeSubscription != null)
			{
				_arrowOfTimeSubscription.Dispose();
				_arrowOfTimeSubscription = null;
			}
		}

		private IDisposable AddPlanInternal<TDerivedUserData>(IEnumerator<DateTime> plan, TDerivedUserData userData, IObserver<Tuple<DateTime?, DateTime?>> observer) where TDerivedUserData : TUserData
		{
			// The first MoveNext loads the time that Put sorts on; a plan with no times completes
			// at once and is never stored.
			if (!plan.MoveNext())
			{
				observer.OnCompleted();
				return Disposable.Empty;
			}

			var scheduleItem = new ScheduleItem
			{
				Observer = observer,
				Plan = plan,
				UserData = userData,
				CreateResponse = (current, next) => (IScheduleResponse<TUserData>)new ScheduleResponse<TDerivedUserData>(userData, current, next)
			};

			lock (_lock)
			{
				Put(scheduleItem);
			}

			// Disposing removes the item if it is still listed and completes its observer on the
			// disposing thread.
			return Disposable.Create(() =>
			{
				lock (_lock)
				{
					_sortedScheduleItems.Remove(scheduleItem);
				}
				observer.OnCompleted();
			});
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception are handled in subsribers")]
		private void TimeElapsed(DateTime time)
		{
			var output = new List<IScheduleResponse<TUserData>>();

			lock (_lock)
			{
				// Example: items due at 10:00, 10:05 and 11:00 with a 10:30 tick take the first
				// two; the comparison is done in UTC.
				var elapsedItems = new List<ScheduleItem>(_sortedScheduleItems.TakeWhile(item => item.Plan.Current.ToUniversalTime() <= time.ToUniversalTime()));

				// Due items are removed first so that Put can reinsert each one at its new place.
				_sortedScheduleItems.RemoveRange(0, elapsedItems.Count);

				for (var i = 0; i < elapsedItems.Count; i++)
				{
					var elapsedItem = elapsedItems[i];

					DateTime currentPlannedTime = elapsedItem.Plan.Current;

					try
					{
						if (elapsedItem.Plan.MoveNext())
						{
							// Delivery is deferred to the response scheduler, so observers run
							// outside the lock.
							Scheduler.Schedule(_responseScheduler, () => elapsedItem.Observer.OnNext(Tuple.Create((DateTime?)currentPlannedTime, (DateTime?)elapsedItem.Plan.Current)));
							output.Add(elapsedItem.CreateResponse(currentPlannedTime, elapsedItem.Plan.Current));
							Put(elapsedItem);
						}
						else
						{
							// An ended plan sends a last pair with a null next time, then
							// completes, and is not reinserted.
							Scheduler.Schedule(_responseScheduler, () =>
							{
								elapsedItem.Observer.OnNext(Tuple.Create((DateTime?)currentPlannedTime, (DateTime?)null));
								elapsedItem.Observer.OnCompleted();
							});
							output.Add(elapsedItem.CreateResponse(currentPlannedTime, null));
						}
					}
					catch (Exception exception)
					{
						// A throwing MoveNext ends the plan the same way but with OnError, and the
						// batch still gets its response.
						Scheduler.Schedule(_responseScheduler, () =>
						{
							elapsedItem.Observer.OnNext(Tuple.Create((DateTime?)currentPlannedTime, (DateTime?)null));
							elapsedItem.Observer.OnError(exception);
						});
						output.Add(elapsedItem.CreateResponse(currentPlannedTime, null));
					}
				}
			}

			if (output.Count > 0)
			{
				_multiResponse.OnNext(output);
			}
		}

		private void Put(ScheduleItem scheduleItem)
		{
			// Put the item into the sorted array
			for (var i = 0; i < _sortedScheduleItems.Count; i++)
			{
				// Inserts before the first item due at the same time or later, so a new item goes
				// ahead of items with an equal time.
				if (_sortedScheduleItems[i].Plan.Current.ToUniversalTime() >= scheduleItem.Plan.Current.ToUniversalTime())
				{
					_sortedScheduleItems.Insert(i, scheduleItem);
					return;
				}
			}

			// If not found, add it at the end
			_sortedScheduleItems.Add(scheduleItem);
		}
	}
}
