/*
 * Relays a source observable through a new Subject, so exceptions thrown by downstream observers
 * go to a callback instead of reaching the source. The returned subject forwards values, errors
 * and completion, and it is disposed once the source ends.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Subjects;

namespace Replay.Core.Implementation.Utilities
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// onError action is needed because exceptions in observables are routed by other means.
        /// An alernative observable is returned - it can be used to check when the underlying one completes (changing receiving scheme).
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="They are handled elsewhere")]
        public static IObservable<T> ObserveSafe<T>(this IObservable<T> observable, Action<Exception> onError)
        {
            // The subject is hot: observers subscribed after a value is forwarded do not receive
            // that value.
            var subject = new Subject<T>();

            // The subscription starts at once and its handle is not kept, so the relay lasts until
            // the source ends.
            observable.Subscribe(
                x =>
                    {
                        try
                        {
                            subject.OnNext(x);
                        }
                        catch (Exception ex)
                        {
                            // Catching here stops an observer's exception from propagating into
                            // the source's OnNext call.
                            onError(ex);
                        }
                    },
                ex =>
                    {
                        try
                        {
                            subject.OnError(ex);
                        }
                        catch (Exception exP)
                        {
                            onError(exP);
                        }
                        finally
                        {
                            // Disposal follows forwarding in both terminal paths, even when
                            // forwarding throws.
                            subject.Dispose();
                        }
                    },
                () =>
                    {
                        try
                        {
                            subject.OnCompleted();
                        }
                        catch (Exception ex)
                        {
                            onError(ex);
                        }
                        finally
                        {
                            subject.Dispose();
                        }
                    }
                );

            return subject;
        }
    }
}
