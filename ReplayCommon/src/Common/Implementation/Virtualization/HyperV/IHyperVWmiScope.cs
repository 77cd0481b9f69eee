using System;
using System.Collections.Generic;
using System.Management;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Queries and method calls in the Hyper-V WMI namespace of one host.
    /// </summary>
    public interface IHyperVWmiScope
    {
        /// <summary>The objects the query gives; a failing query throws when <paramref name="throwOnError"/>, else gives nothing.</summary>
        IEnumerable<ManagementObject> ExecuteQuery(string query, bool throwOnError);

        /// <summary>The query's objects, each turned into a value by <paramref name="selector"/>.</summary>
        IEnumerable<T> ExecuteQuery<T>(string query, Func<ManagementObject, T> selector);

        /// <summary>Runs <paramref name="action"/> on each object of the query.</summary>
        void ExecuteQuery(string query, Action<ManagementObject> action, bool throwOnError);

        /// <summary>The first object of the WMI class, or null when there is none.</summary>
        ManagementObject FindManagementObject(string className);

        ManagementBaseObject GetMethodParameters(ManagementObject managementObject, string methodName);

        ManagementBaseObject InvokeObject(ManagementObject managementObject, string methodName, ManagementBaseObject inParameters);
    }
}
