using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Replay.Common.O3E.Implementation.Internal
{
    /// <summary>
    /// The registry (HKEY_LOCAL_MACHINE) of the machine that runs the storage server; key paths are
    /// relative to HKEY_LOCAL_MACHINE.
    /// </summary>
    public interface IO3ERegistryService : IDisposable
    {
        /// <summary>
        /// The values of the key: name and value of each.
        /// </summary>
        IEnumerable<Tuple<string, object>> EnumValues(string keyPath);

        void SetValue(string keyPath, string valueName, object value);

        void CreateValue(string keyPath, string valueName, object value, RegistryValueKind valueKind);
    }
}
