/*
 * Reads and writes values under HKEY_LOCAL_MACHINE on this machine or on another one. For a remote
 * machine, the constructor first connects to the machine's IPC$ share with the given account, so
 * that OpenRemoteBaseKey runs under that logon. Dispose then closes the remote key and drops the
 * connection. Each public call opens the key at its path for that call alone and closes it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.O3E.Contracts;

namespace Replay.Common.O3E.Implementation.Internal
{
    /// <summary>
    /// The registry of the local machine, or of a remote one reached through its remote registry
    /// service after a network logon with the given account. Any failure to reach or change it is
    /// an <see cref="O3ERegistryServiceException"/>.
    /// </summary>
    public class O3ERegistryService : IO3ERegistryService
    {
        private readonly RegistryKey _baseKey;
        private readonly string _ipcShare;
        private readonly bool _remote;

        public O3ERegistryService()
        {
            _baseKey = Registry.LocalMachine;
        }

        public O3ERegistryService(string machine, string domain, string user, string password)
        {
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentNullException("machine");
            }

            _remote = true;
            _ipcShare = string.Format(CultureInfo.InvariantCulture, @"\\{0}\IPC$", machine);
            // Domain CORP with user backup gives CORP\backup; with no domain, the bare user name
            // is used.
            var login = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            try
            {
                // A failure in either step is rethrown with the machine and login in the message
                // but without the password.
                new NetworkDriveHelper().Connect(_ipcShare, null, login, password);
                _baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine);
            }
            catch (Exception exception)
            {
                throw new O3ERegistryServiceException(
                    string.Format(CultureInfo.InvariantCulture, "Cannot open the registry of '{0}' as '{1}'.", machine, login),
                    exception);
            }
        }

        public IEnumerable<Tuple<string, object>> EnumValues(string keyPath)
        {
            using (var key = OpenKey(keyPath, false))
            {
                // ToList reads all values while the key is open; a lazy Select would run only
                // after the using block had closed the key.
                return key.GetValueNames().Select(name => Tuple.Create(name, key.GetValue(name))).ToList();
            }
        }

        public void SetValue(string keyPath, string valueName, object value)
        {
            using (var key = OpenKey(keyPath, true))
            {
                // The registry picks the value kind from the .NET type, so an int becomes a DWORD,
                // and a missing value is created.
                Run(keyPath, () => key.SetValue(valueName, value));
            }
        }

        public void CreateValue(string keyPath, string valueName, object value, RegistryValueKind valueKind)
        {
            using (var key = OpenKey(keyPath, true))
            {
                Run(keyPath, () => key.SetValue(valueName, value, valueKind));
            }
        }

        public void Dispose()
        {
            // The local base key is Registry.LocalMachine, which the whole process shares, so only
            // the remote key is disposed.
            if (_remote)
            {
                _baseKey?.Dispose();
                try
                {
                    new NetworkDriveHelper().Disconnect(_ipcShare);
                }
                catch (Exception)
                {
                    // The logon ends with the process anyway.
                }
            }
        }

        private RegistryKey OpenKey(string keyPath, bool writable)
        {
            RegistryKey key = null;
            // OpenSubKey returns null rather than throwing for a missing key, so that case gets
            // its own exception below, while access errors come through Run.
            Run(keyPath, () => key = _baseKey.OpenSubKey(keyPath, writable));
            if (key == null)
            {
                throw new O3ERegistryServiceException(
                    string.Format(CultureInfo.InvariantCulture, "The registry key '{0}' does not exist.", keyPath));
            }

            return key;
        }

        private static void Run(string keyPath, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                throw new O3ERegistryServiceException(
                    string.Format(CultureInfo.InvariantCulture, "Cannot access the registry key '{0}'.", keyPath),
                    exception);
            }
        }
    }
}
