/*
 * Runs WQL queries and method calls on one ManagementScope for the Hyper-V code. Every query goes
 * through the (query, throwOnError) overload. That overload copies the results into a list before
 * the searcher and its collection are disposed. On a listed WMI failure it either rethrows
 * WmiException or returns an empty sequence. The other query overloads each pick throwing or not
 * by their own fixed choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// <see cref="IHyperVWmiScope"/> on a connected <see cref="ManagementScope"/>.
    /// </summary>
    public class HyperVWmiScope : IHyperVWmiScope
    {
        private readonly ManagementScope _scope;

        public HyperVWmiScope(ManagementScope scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException("scope");
            }

            _scope = scope;
        }

        public IEnumerable<ManagementObject> ExecuteQuery(string query, bool throwOnError)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery(query)))
                using (var collection = searcher.Get())
                {
                    // The results are read inside the using blocks, before the collection is
                    // disposed, so callers get a list they can enumerate more than once.
                    return collection.Cast<ManagementObject>().ToList();
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException)
            {
                if (throwOnError)
                {
                    throw new WmiException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "WMI query '{0}' on '{1}' failed: {2}", query, _scope.Path, ex.Message), ex);
                }

                return Enumerable.Empty<ManagementObject>();
            }
        }

        public IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementObject, T> selector)
        {
            // This overload always throws on failure, and it projects eagerly so the selector runs
            // exactly once per object.
            return ExecuteQuery(query, true).Select(selector).ToList();
        }

        public void ExecuteQuery(string query, Action<ManagementObject> action, bool throwOnError)
        {
            foreach (var managementObject in ExecuteQuery(query, throwOnError))
            {
                action(managementObject);
            }
        }

        public ManagementObject FindManagementObject(string className)
        {
            // Gives the first instance of the class, or null. A failing query also gives null, so
            // callers see a missing object instead of the error.
            return ExecuteQuery("SELECT * FROM " + className, false).FirstOrDefault();
        }

        public ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName)
        {
            return managementObject.GetMethodParameters(methodName);
        }

        public ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject inParameters)
        {
            // No invoke options are passed, so the call runs with the default options.
            return managementObject.InvokeMethod(methodName, inParameters, null);
        }
    }
}
