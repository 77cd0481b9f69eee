/*
 * Extends the server contract with members used by the connection code: Connect with credentials,
 * raw calls on the VimService client through Query, property and dynamic-property reads, waits on
 * server tasks, question answers and a string-keyed cache. AllObjects holds the inventory by id as
 * EsxObjectBase, and the two events report added and updated inventory objects.
 */
using System;
using System.Threading;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The server with its connection: raw web service calls, task waits and a per-connection cache.
    /// </summary>
    public interface IEsxServerInternal : IEsxServer
    {
        event EventHandler<EsxObjectEventArgs> EsxObjectAdded;

        event EventHandler<EsxObjectEventArgs> EsxObjectUpdated;

        IEsxConnection Connection { get; }

        IEsxObjectsDictionary<EsxObjectBase> AllObjects { get; }

        HostNetworkInfo ServerNetworkInfo { get; }

        void Connect(string server, int port, string userName, string password);

        void Query(Action<VimService> serviceAction);

        /// <summary>
        /// Returns whatever the function computes from the client, so one call can both run a
        /// request and hand back its result.
        /// </summary>
        T Query<T>(Func<VimService, T> serviceAction);

        /// <summary>
        /// Reads the inventory again.
        /// </summary>
        void Refresh();

        /// <summary>
        /// The returned ObjectContent items can be turned into name-to-value maps with
        /// VimPropertyValues.ToDictionary.
        /// </summary>
        ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference objRef, string[] properties);

        object GetDynamicProperty(ManagedObjectReference morRef, string propertyName);

        void WaitForRunningTasks(ManagedObjectReference entityReference, CancellationToken cancellationToken);

        void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback = null);

        void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken);

        void AnswerQuestion(ManagedObjectReference virtualMachine, string questionId, string answer);

        void SetCachedValue(string key, object value);

        object GetCachedValue(string key);

        void RemoveCachedValue(string key);

        bool IsCacheContains(string key);

        void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken);
    }
}
