/*
 * Carries out process, service, share, folder, registry and inventory operations on one Windows
 * machine over WMI, local or remote. Two ManagementScope objects are connected lazily under one
 * lock: the main one for the Win32_* classes and root\default for the StdRegProv registry
 * provider. Queries, connections and method invocations run inside the Wmi helper, which turns the
 * usual WMI, COM and platform exceptions into a WmiException naming the host and the step. A
 * non-zero ReturnValue from an invoked method is thrown as WmiException or WmiShareException.
 * Process and service waits poll once per PollInterval, and files reach a remote machine through
 * its administrative drive shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// <see cref="IWmiWrapper"/> on a <see cref="ManagementScope"/> of one machine: the local one (no credentials) or a
    /// remote one with the user and password given. The scope connects on first use, or at once through <see cref="ValidateConnect"/>.
    /// </summary>
    public class WmiWrapper : IWmiWrapper
    {
        /// <summary>
        /// Scope path used when none is given. The constructor also adds a leading backslash to any
        /// given path, so it can be appended straight after the host name in Connect.
        /// </summary>
        public const string DefaultScopePath = @"\root\cimv2";

        /// <summary>
        /// Predefined root handle passed as hDefKey to StdRegProv, so every registry read here is
        /// under HKEY_LOCAL_MACHINE.
        /// </summary>
        private const uint HkeyLocalMachine = 0x80000002;
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The 32-bit view of the Uninstall key on a 64-bit system. GetProductInfoListFromRegistry
        /// tries it after the native key.
        /// </summary>
        private const string UninstallKeyWow64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string NetFrameworkSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        /// <summary>
        /// Delay between checks in WaitProcess and WaitForServiceState.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Upper bound for WaitForServiceState. Once it passes without the state being reached, a
        /// WmiException is thrown.
        /// </summary>
        private static readonly TimeSpan ServiceStateTimeout = TimeSpan.FromMinutes(2);

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards the lazy creation of both _scope and _registryScope, so concurrent first calls
        /// connect only once per scope.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _scopePath;
        private readonly AuthenticationLevel _authenticationLevel;
        /// <summary>
        /// Null until the first GetScope call. It stays null if connecting throws, so a later call
        /// tries again.
        /// </summary>
        private ManagementScope _scope;
        private ManagementScope _registryScope;

        /// <summary>
        /// Defaults to root\cimv2 with packet privacy.
        /// </summary>
        public WmiWrapper(string hostName, string userName, string password)
            : this(hostName, userName, password, DefaultScopePath, AuthenticationLevel.PacketPrivacy)
        {
        }

        public WmiWrapper(string hostName, string userName, string password, string scopePath, AuthenticationLevel authenticationLevel)
        {
            // A null or empty host means the local machine, written "." so that IsLocal matches it
            // and Connect builds "\\.\root\cimv2".
            HostName = string.IsNullOrEmpty(hostName) ? "." : hostName;
            UserName = userName;
            Password = password;
            // For example, "root\cimv2" becomes "\root\cimv2", "\root\default" is kept as is, and
            // null or "" falls back to DefaultScopePath.
            _scopePath = string.IsNullOrEmpty(scopePath) ? DefaultScopePath : (scopePath.StartsWith(@"\", StringComparison.Ordinal) ? scopePath : @"\" + scopePath);
            _authenticationLevel = authenticationLevel;
        }

        public string HostName { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        /// <summary>Whether the machine is this one: WMI refuses credentials for a local connection.</summary>
        public bool IsLocal
        {
            get
            {
                // Only these four textual forms count as local. Any other name or address of this
                // machine, such as its IP address, is treated as remote.
                return HostName == "." ||
                       string.Equals(HostName, "localhost", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(HostName, "127.0.0.1", StringComparison.Ordinal) ||
                       string.Equals(HostName, System.Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Forces the main scope to connect now. A failure surfaces as a WmiException from Connect
        /// rather than as false, so true is the only value returned.
        /// </summary>
        public bool ValidateConnect()
        {
            GetScope();
            return true;
        }

        /// <summary>
        /// Queries always run on the main scope; registry reads use the separate root\default
        /// scope.
        /// </summary>
        public IEnumerable<ManagementBaseObject> ExecuteQuery(string query)
        {
            return Wmi(() =>
            {
                using (var searcher = new ManagementObjectSearcher(GetScope(), new ObjectQuery(query)))
                using (var collection = searcher.Get())
                {
                    // ToList enumerates while still inside Wmi and before the searcher and
                    // collection are disposed. Errors raised during enumeration therefore also
                    // become WmiException, and callers receive a complete list.
                    return collection.Cast<ManagementBaseObject>().ToList();
                }
            }, "query '" + query + "'");
        }

        /// <summary>
        /// True when the query yields at least one object.
        /// </summary>
        public bool IsAnyObject(string query, bool suppressErrors)
        {
            try
            {
                return ExecuteQuery(query).Any();
            }
            catch (WmiException ex)
            {
                // With suppressErrors false, the WmiException reaches the caller unchanged. Only
                // WmiException is caught here; other exceptions always propagate.
                if (!suppressErrors)
                {
                    throw;
                }

                _logger.Debug("WMI query '{0}' on '{1}' failed, taken as no object: {2}", query, HostName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Properties missing from a row come back as null fields through AsString.
        /// </summary>
        public IEnumerable<ShareFolder> EnumShares()
        {
            return ExecuteQuery("SELECT Name, Path, Description FROM Win32_Share")
                .Select(share => new ShareFolder
                {
                    Name = AsString(share["Name"]),
                    Path = AsString(share["Path"]),
                    Description = AsString(share["Description"]),
                })
                .ToList();
        }

        /// <summary>
        /// Without allowedGroup, no Access parameter is set, so no security descriptor is sent with
        /// Create.
        /// </summary>
        public void CreateShare(string path, string shareName, string description = null, string allowedGroup = null)
        {
            uint result = Wmi(() =>
            {
                using (var shareClass = new ManagementClass(GetScope(), new ManagementPath("Win32_Share"), null))
                using (var inParameters = shareClass.GetMethodParameters("Create"))
                {
                    inParameters["Path"] = path;
                    inParameters["Name"] = shareName;
                    inParameters["Type"] = 0u;
                    inParameters["Description"] = description;
                    if (allowedGroup != null)
                    {
                        inParameters["Access"] = CreateFullAccessDescriptor(allowedGroup);
                    }

                    using (var outParameters = shareClass.InvokeMethod("Create", inParameters, null))
                    {
                        return ReturnValue(outParameters);
                    }
                }
            }, "creating share '" + shareName + "'");

            // The raw code from Win32_Share.Create goes into the message unchanged.
            if (result != 0)
            {
                throw new WmiShareException(Format("Creating the share '{0}' of '{1}' on '{2}' failed with code {3}.", shareName, path, HostName, result));
            }
        }

        /// <summary>
        /// A Win32_SecurityDescriptor whose only entry allows the group everything on the share.
        /// </summary>
        private ManagementObject CreateFullAccessDescriptor(string group)
        {
            // The descriptor is built bottom up: the trustee names the group, the ACE points at
            // the trustee, and the descriptor's DACL holds that one ACE. Each instance is created
            // from its class on the main scope.
            var trustee = new ManagementClass(GetScope(), new ManagementPath("Win32_Trustee"), null).CreateInstance();
            trustee["Name"] = group;
            var ace = new ManagementClass(GetScope(), new ManagementPath("Win32_ACE"), null).CreateInstance();
            ace["AccessMask"] = 2032127u;
            ace["AceFlags"] = 3u;
            ace["AceType"] = 0u;
            ace["Trustee"] = trustee;
            var descriptor = new ManagementClass(GetScope(), new ManagementPath("Win32_SecurityDescriptor"), null).CreateInstance();
            descriptor["ControlFlags"] = 4u;
            descriptor["DACL"] = new object[] { ace };
            return descriptor;
        }

        public void DeleteShare(string shareName)
        {
            // The share is looked up first because Delete is invoked on the instance, which must
            // be a ManagementObject (hence OfType). A missing share raises WmiShareException
            // instead of a WMI error.
            var share = ExecuteQuery(Format("SELECT * FROM Win32_Share WHERE Name = '{0}'", Escape(shareName))).OfType<ManagementObject>().FirstOrDefault();
            if (share == null)
            {
                throw new WmiShareException(Format("There is no share '{0}' on '{1}'.", shareName, HostName));
            }

            uint result = Wmi(() =>
            {
                using (var outParameters = share.InvokeMethod("Delete", null, null))
                {
                    return ReturnValue(outParameters);
                }
            }, "deleting share '" + shareName + "'");

            if (result != 0)
            {
                throw new WmiShareException(Format("Deleting the share '{0}' on '{1}' failed with code {2}.", shareName, HostName, result));
            }
        }

        /// <summary>
        /// Runs mkdir through cmd.exe on the target and returns the new process id without waiting.
        /// Callers that need the folder must pass the id to WaitProcess, as CopyFileToTempLocation
        /// does. For example, "C:\Temp" and "job" give mkdir "C:\Temp\job".
        /// </summary>
        public uint CreateFolder(string parentPath, string folderName)
        {
            return CreateProcess(Format("cmd.exe /c mkdir \"{0}\"", Path.Combine(parentPath, folderName)), null);
        }

        public void RemoveFolder(string parentPath, string folderName, bool recursive, bool waitForExit)
        {
            // For example, recursive with "C:\Temp" and "job" runs cmd.exe /c rmdir /s /q
            // "C:\Temp\job". Without recursive only /q is passed, and only the start of the
            // process is checked here, not what rmdir does.
            uint processId = CreateProcess(
                Format("cmd.exe /c rmdir {0}/q \"{1}\"", recursive ? "/s " : string.Empty, Path.Combine(parentPath, folderName)), null);
            // Without waitForExit the folder may still exist when the method returns.
            if (waitForExit)
            {
                WaitProcess(processId, CancellationToken.None);
            }
        }

        /// <summary>
        /// remotePath is a drive path on the target. For example, "D:\in\a.txt" on host HOST is
        /// written to \\HOST\D$\in\a.txt, overwriting any existing file. The return value is the
        /// byte length of the local source file.
        /// </summary>
        public ulong CopyFile(string localFile, string remotePath)
        {
            string target = IsLocal ? remotePath : ToAdminSharePath(HostName, remotePath);
            File.Copy(localFile, target, true);
            return (ulong)new FileInfo(localFile).Length;
        }

        /// <summary>
        /// TEMP is read from the target's system environment with %SystemRoot% expanded. When it is
        /// not defined, the Temp folder under the target's Windows directory is used.
        /// </summary>
        public string CopyFileToTempLocation(string localFile, string folderName, string hostName, string userName, string password)
        {
            string tempFolder = GetValue("TEMP");
            if (string.IsNullOrEmpty(tempFolder))
            {
                tempFolder = Path.Combine(GetWindowsDirectory(), "Temp");
            }

            // Waiting here makes sure the mkdir process has ended before the copy starts.
            WaitProcess(CreateFolder(tempFolder, folderName), CancellationToken.None);

            string remoteFile = Path.Combine(Path.Combine(tempFolder, folderName), Path.GetFileName(localFile));
            // A non-empty hostName replaces HostName only in the share path used for the copy. The
            // returned path is the one on the target, for example "C:\Windows\TEMP\job\setup.exe".
            string target = IsLocal ? remoteFile : ToAdminSharePath(string.IsNullOrEmpty(hostName) ? HostName : hostName, remoteFile);
            File.Copy(localFile, target, true);
            return remoteFile;
        }

        /// <summary>
        /// The full command line appears in error messages. To mask parts of it, use
        /// CreateProcessAndWaitForExit with secretsToHide.
        /// </summary>
        public uint CreateProcess(string commandLine, string currentDirectory)
        {
            return CreateProcess(commandLine, currentDirectory, commandLine);
        }

        /// <summary>Starts a process; its errors name it by <paramref name="shownCommandLine"/>.</summary>
        private uint CreateProcess(string commandLine, string currentDirectory, string shownCommandLine)
        {
            // Set inside the lambda so the id can leave Wmi alongside the return code. It stays 0
            // when Create returns no ProcessId.
            uint processId = 0;
            uint result = Wmi(() =>
            {
                using (var processClass = new ManagementClass(GetScope(), new ManagementPath("Win32_Process"), null))
                using (var inParameters = processClass.GetMethodParameters("Create"))
                {
                    inParameters["CommandLine"] = commandLine;
                    // An empty directory is not sent, so Win32_Process.Create picks the working
                    // directory itself.
                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        inParameters["CurrentDirectory"] = currentDirectory;
                    }

                    using (var outParameters = processClass.InvokeMethod("Create", inParameters, null))
                    {
                        processId = outParameters["ProcessId"] == null ? 0 : Convert.ToUInt32(outParameters["ProcessId"], CultureInfo.InvariantCulture);
                        return ReturnValue(outParameters);
                    }
                }
            }, "starting '" + shownCommandLine + "'");

            // Checked after Wmi, so a refused start becomes a WmiException naming the shown
            // (possibly masked) command line, and no id is returned.
            if (result != 0)
            {
                throw new WmiException(Format("Starting the process '{0}' on '{1}' failed with code {2}.", shownCommandLine, HostName, result));
            }

            return processId;
        }

        /// <summary>
        /// WMI does not keep the exit code of a process, so the command runs through cmd.exe, which writes its exit code to a
        /// file in the Windows folder; the file is read (through the admin share of a remote machine) and deleted afterwards.
        /// </summary>
        public int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string currentDirectory = null)
        {
            return CreateProcessAndWaitForExit(commandLine, new string[0], cancellationToken, currentDirectory);
        }

        public int CreateProcessAndWaitForExit(string commandLine, string[] secretsToHide, CancellationToken cancellationToken, string currentDirectory = null)
        {
            // Each non-empty secret is replaced everywhere in the copy used for messages; for
            // example, "tool /p:abc" with secret "abc" becomes "tool /p:********". Empty secrets
            // are skipped because string.Replace throws on an empty old value. The unmasked
            // command line is still what runs.
            string shownCommandLine = secretsToHide.Where(secret => !string.IsNullOrEmpty(secret))
                .Aggregate(commandLine, (current, secret) => current.Replace(secret, "********"));
            // A new GUID per call keeps concurrent calls from sharing one exit-code file. The path
            // is on the target machine.
            string exitCodeFile = Path.Combine(Path.Combine(GetWindowsDirectory(), "Temp"), "wmi-exitcode-" + Guid.NewGuid().ToString("N") + ".txt");
            // The caret and call make cmd read %errorlevel% when the echo runs, after the command,
            // instead of when the line is parsed. The outer quotes keep the command and the
            // redirection together as one /c argument.
            string command = "cmd.exe /c \"{0} & call echo %^errorlevel% > \"{1}\"\"";
            uint processId = CreateProcess(Format(command, commandLine, exitCodeFile), currentDirectory, Format(command, shownCommandLine, exitCodeFile));
            // Cancellation ends only the wait, through OperationCanceledException. The started
            // process keeps running, and the exit-code file is not cleaned up on that path.
            WaitProcess(processId, cancellationToken);

            // A remote file is read through the admin share, for example
            // \\HOST\C$\Windows\Temp\wmi-exitcode-….txt.
            string localExitCodeFile = IsLocal ? exitCodeFile : ToAdminSharePath(HostName, exitCodeFile);
            try
            {
                int exitCode;
                // The echo writes the number followed by a space and a line break, which Trim
                // removes. A missing file or non-numeric text leads to the WmiException below.
                if (File.Exists(localExitCodeFile) &&
                    int.TryParse(File.ReadAllText(localExitCodeFile).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out exitCode))
                {
                    return exitCode;
                }

                throw new WmiException(Format("The exit code of '{0}' on '{1}' could not be read.", shownCommandLine, HostName));
            }
            finally
            {
                // Runs whether or not the code was read. I/O and access errors are only logged, so
                // they don't replace the result or the exception in flight.
                try
                {
                    File.Delete(localExitCodeFile);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    _logger.Debug("Could not delete '{0}': {1}", localExitCodeFile, ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns once the id no longer appears in Win32_Process, checking about once per
        /// PollInterval. WaitOne ends early on cancellation; the next pass then throws
        /// OperationCanceledException if the process is still listed, or returns normally if it has
        /// ended.
        /// </summary>
        public void WaitProcess(uint processId, CancellationToken cancellationToken)
        {
            while (GetProcessInfo(processId) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                cancellationToken.WaitHandle.WaitOne(PollInterval);
            }
        }

        /// <summary>
        /// Null when no process has that id.
        /// </summary>
        public ProcessInfo GetProcessInfo(uint processId)
        {
            return ExecuteQuery(Format("SELECT ProcessId, Name, CommandLine FROM Win32_Process WHERE ProcessId = {0}", processId))
                .Select(ToProcessInfo)
                .FirstOrDefault();
        }

        /// <summary>
        /// When several processes share the name, whichever row WMI returns first is used.
        /// </summary>
        public ProcessInfo GetProcessInfo(string processName)
        {
            return ExecuteQuery(Format("SELECT ProcessId, Name, CommandLine FROM Win32_Process WHERE Name = '{0}'", Escape(processName)))
                .Select(ToProcessInfo)
                .FirstOrDefault();
        }

        /// <summary>
        /// OfType keeps only ManagementObject rows, because Win32Shutdown is invoked on the
        /// instance.
        /// </summary>
        public void Shutdown(ShutdownOption option)
        {
            var operatingSystem = ExecuteQuery("SELECT * FROM Win32_OperatingSystem").OfType<ManagementObject>().FirstOrDefault();
            if (operatingSystem == null)
            {
                throw new WmiException(Format("Win32_OperatingSystem of '{0}' is not available.", HostName));
            }

            uint result = Wmi(() =>
            {
                using (var inParameters = operatingSystem.GetMethodParameters("Win32Shutdown"))
                {
                    // The enum value is passed as the Flags integer unchanged.
                    inParameters["Flags"] = (int)option;
                    inParameters["Reserved"] = 0;
                    using (var outParameters = operatingSystem.InvokeMethod("Win32Shutdown", inParameters, null))
                    {
                        return ReturnValue(outParameters);
                    }
                }
            }, "shutdown " + option);

            if (result != 0)
            {
                throw new WmiException(Format("Shutdown ({0}) of '{1}' failed with code {2}.", option, HostName, result));
            }
        }

        /// <summary>
        /// Throws when Win32_OperatingSystem returns no row.
        /// </summary>
        public OSVersionInfoWmi GetOSInfo()
        {
            var operatingSystem = ExecuteQuery("SELECT * FROM Win32_OperatingSystem").FirstOrDefault();
            if (operatingSystem == null)
            {
                throw new WmiException(Format("Win32_OperatingSystem of '{0}' is not available.", HostName));
            }

            string caption = AsString(operatingSystem["Caption"]);
            // OSArchitecture is read through TryGet, while the other properties are read directly;
            // the service pack numbers are narrowed to ushort.
            return new OSVersionInfoWmi
            {
                Name = caption,
                OsFamily = OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(caption),
                ProductType = AsUInt(operatingSystem["ProductType"]),
                Architecture = AsString(TryGet(operatingSystem, "OSArchitecture")),
                WmiVersionInfo = new WmiVersionInfo
                {
                    Caption = caption,
                    Version = AsString(operatingSystem["Version"]),
                    BuildNumber = AsString(operatingSystem["BuildNumber"]),
                    ServicePackMajor = (ushort)AsUInt(operatingSystem["ServicePackMajorVersion"]),
                    ServicePackMinor = (ushort)AsUInt(operatingSystem["ServicePackMinorVersion"]),
                },
            };
        }

        public LogicalDiskInfo GetLogicalDiskInfo(string drive)
        {
            // Win32_LogicalDisk DeviceID has no trailing backslash, so "C:\" becomes "C:". The
            // result is null when no disk matches.
            string deviceId = drive.TrimEnd('\\');
            return ExecuteQuery(Format("SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '{0}'", Escape(deviceId)))
                .Select(disk => new LogicalDiskInfo
                {
                    Name = AsString(disk["Name"]),
                    FileSystem = AsString(disk["FileSystem"]),
                    DriveType = (Replay.Common.Contracts.Win32Api.NativeTypes.DriveType)AsUInt(disk["DriveType"]),
                    MediaType = (Replay.Common.Contracts.Win32Api.NativeTypes.MediaType)AsUInt(disk["MediaType"]),
                    Size = AsULong(disk["Size"]),
                    FreeSpace = AsULong(disk["FreeSpace"]),
                })
                .FirstOrDefault();
        }

        public IEnumerable<VolumeInfo> GetVolumeInfos()
        {
            // Each Win32_Volume row becomes one VolumeInfo. Missing numbers become 0 through
            // AsULong.
            return ExecuteQuery("SELECT DeviceID, Name, Label, FileSystem, Capacity, FreeSpace FROM Win32_Volume")
                .Select(volume => new VolumeInfo
                {
                    DeviceId = AsString(volume["DeviceID"]),
                    Name = AsString(volume["Name"]),
                    Label = AsString(volume["Label"]),
                    FileSystem = AsFileSystemType(AsString(volume["FileSystem"])),
                    Capacity = AsULong(volume["Capacity"]),
                    FreeSpace = AsULong(volume["FreeSpace"]),
                })
                .ToList();
        }

        public string GetBiosSerialNumber()
        {
            // Null when there is no Win32_BIOS row or it has no serial number.
            return ExecuteQuery("SELECT SerialNumber FROM Win32_BIOS").Select(bios => AsString(bios["SerialNumber"])).FirstOrDefault();
        }

        public ulong GetAmountOfRam()
        {
            // Bytes from the first Win32_ComputerSystem row, or 0 when there is none.
            return ExecuteQuery("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem").Select(system => AsULong(system["TotalPhysicalMemory"])).FirstOrDefault();
        }

        public uint GetAmountOfProcessorCores()
        {
            // Summed over every processor row; for example, two processors of 8 cores give 16. A
            // null NumberOfCores counts as 0, and no rows give 0.
            return (uint)ExecuteQuery("SELECT NumberOfCores FROM Win32_Processor").Sum(processor => (long)AsUInt(processor["NumberOfCores"]));
        }

        /// <summary>The .NET Framework versions below NDP in the registry ("v4\Full" and "v3.5" style keys with a Version value).</summary>
        public IEnumerable<NetFrameworkInfo> GetInstalledNetFrameworks()
        {
            // A missing NDP key yields an empty list, because EnumRegistryKeys returns no names
            // when the call reports a non-zero code.
            var frameworks = new List<NetFrameworkInfo>();
            // Only subkeys starting with "v" are used. For example, "v4" with subkeys "Client" and
            // "Full" can add "v4", "v4 Client" and "v4 Full", each only when its Version value
            // parses.
            foreach (string key in EnumRegistryKeys(NetFrameworkSetupKey).Where(k => k.StartsWith("v", StringComparison.OrdinalIgnoreCase)))
            {
                string keyPath = NetFrameworkSetupKey + @"\" + key;
                AddFramework(frameworks, key, GetStringRegistryValue(keyPath, "Version"));
                foreach (string profile in EnumRegistryKeys(keyPath))
                {
                    // Only one level of profile subkeys is read.
                    AddFramework(frameworks, key + " " + profile, GetStringRegistryValue(keyPath + @"\" + profile, "Version"));
                }
            }

            return frameworks;
        }

        /// <summary>A system environment variable, with the %SystemRoot% style references in it expanded.</summary>
        public string GetValue(string variableName)
        {
            // Only system variables are read, not per-user ones. The result is null when the
            // variable is not defined.
            string value = ExecuteQuery(Format("SELECT VariableValue FROM Win32_Environment WHERE Name = '{0}' AND SystemVariable = TRUE", Escape(variableName)))
                .Select(variable => AsString(variable["VariableValue"]))
                .FirstOrDefault();
            if (value == null)
            {
                return null;
            }

            string windowsDirectory = null;
            // For example, "%SystemRoot%\TEMP" with WindowsDirectory "C:\Windows" becomes
            // "C:\Windows\TEMP". The directory is queried at most once, and only when a reference
            // is present; other %…% references are left as they are.
            foreach (string reference in new[] { "%SystemRoot%", "%windir%" })
            {
                if (value.IndexOf(reference, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    windowsDirectory = windowsDirectory ?? GetWindowsDirectory();
                    value = ReplaceIgnoreCase(value, reference, windowsDirectory);
                }
            }

            return value;
        }

        /// <summary>
        /// Returns null instead of throwing when StdRegProv reports a non-zero code, such as for an
        /// absent key or value. Only connection and call failures become WmiException.
        /// </summary>
        public string GetStringRegistryValue(string keyPath, string valueName)
        {
            return Wmi(() =>
            {
                using (var registry = new ManagementClass(GetRegistryScope(), new ManagementPath("StdRegProv"), null))
                using (var inParameters = registry.GetMethodParameters("GetStringValue"))
                {
                    inParameters["hDefKey"] = HkeyLocalMachine;
                    inParameters["sSubKeyName"] = keyPath;
                    inParameters["sValueName"] = valueName;
                    using (var outParameters = registry.InvokeMethod("GetStringValue", inParameters, null))
                    {
                        return ReturnValue(outParameters) == 0 ? AsString(outParameters["sValue"]) : null;
                    }
                }
            }, "reading registry value '" + keyPath + "\\" + valueName + "'");
        }

        /// <summary>
        /// Win32_Product rows are matched on IdentifyingNumber. The result is null when nothing
        /// matches, and Version is null when it does not parse.
        /// </summary>
        public ProductInfo GetProductInfoFromMsi(string productCode)
        {
            return ExecuteQuery(Format("SELECT Name, Version, IdentifyingNumber, InstallLocation, PackageName FROM Win32_Product WHERE IdentifyingNumber = '{0}'", Escape(productCode)))
                .Select(product => new ProductInfo
                {
                    Name = AsString(product["Name"]),
                    PackageName = AsString(product["PackageName"]),
                    Version = ParseVersion(AsString(product["Version"])),
                    IdentifyingNumber = AsString(product["IdentifyingNumber"]),
                    InstallLocation = AsString(product["InstallLocation"]),
                })
                .FirstOrDefault();
        }

        public ProductInfo GetProductInfoFromRegistry(string productId)
        {
            // Searches both Uninstall views with versions included, and returns null when neither
            // view has the product.
            return GetProductInfoListFromRegistry(new[] { productId }, true).FirstOrDefault();
        }

        /// <summary>The installed products of those ids (Uninstall keys, 64- and 32-bit), each once; only the ones installed.</summary>
        public IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool includeVersions)
        {
            var products = new List<ProductInfo>();
            // Ids are deduplicated ignoring case, so "{A}" and "{a}" are looked up once. The
            // native Uninstall key is tried first, and the Wow6432Node key only when the first has
            // no DisplayName.
            foreach (string productId in productIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string uninstallKey in new[] { UninstallKey, UninstallKeyWow64 })
                {
                    string keyPath = uninstallKey + productId;
                    string name = GetStringRegistryValue(keyPath, "DisplayName");
                    // A key without a DisplayName counts as not installed.
                    if (name == null)
                    {
                        continue;
                    }

                    products.Add(new ProductInfo
                    {
                        Name = name,
                        IdentifyingNumber = productId,
                        InstallLocation = GetStringRegistryValue(keyPath, "InstallLocation"),
                        Version = includeVersions ? ParseVersion(GetStringRegistryValue(keyPath, "DisplayVersion")) : null,
                    });
                    // Leaving here keeps a Wow6432Node entry from being added when the native key
                    // already matched.
                    break;
                }
            }

            return products;
        }

        public IWmiEnvironment Environment
        {
            // The wrapper itself serves as the environment view, so it shares the same host and
            // connections.
            get { return this; }
        }

        public bool IsDiskExists(string drive)
        {
            // drive is taken as GetLogicalDiskInfo takes it, so "C:\" and "C:" both match.
            return GetLogicalDiskInfo(drive) != null;
        }

        public IEnumerable<Version> GetInstalledPowerShellVersions()
        {
            var versions = new List<Version>();
            // Both engine keys are read. A key or value that is absent or does not parse adds
            // nothing, so the list may be empty.
            foreach (string engine in new[] { @"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine", @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine" })
            {
                var version = ParseVersion(GetStringRegistryValue(engine, "PowerShellVersion"));
                if (version != null)
                {
                    versions.Add(version);
                }
            }

            return versions;
        }

        public bool IsOptionalFeatureEnabled(string featureName)
        {
            // Errors are not suppressed, so a failed query throws WmiException rather than reading
            // as disabled.
            return IsAnyObject(Format("SELECT Name FROM Win32_OptionalFeature WHERE Name = '{0}' AND InstallState = 1", Escape(featureName)), false);
        }

        public ServiceInfo GetServiceInfo(string serviceName)
        {
            // Null when no service has that name. A null Started reads as false, and states or
            // start modes not recognised map to Unknown.
            return ExecuteQuery(Format("SELECT Name, DisplayName, State, Started, StartMode, PathName FROM Win32_Service WHERE Name = '{0}'", Escape(serviceName)))
                .Select(service => new ServiceInfo
                {
                    Name = AsString(service["Name"]),
                    DisplayName = AsString(service["DisplayName"]),
                    State = ToState(AsString(service["State"])),
                    Started = service["Started"] != null && (bool)service["Started"],
                    StartMode = AsStartMode(AsString(service["StartMode"])),
                    PathName = AsString(service["PathName"]),
                })
                .FirstOrDefault();
        }

        public bool IsServiceExist(string serviceName)
        {
            return GetServiceInfo(serviceName) != null;
        }

        /// <summary>
        /// With waitForState, the method polls until the service reports Running or
        /// ServiceStateTimeout passes.
        /// </summary>
        public void StartService(string serviceName, bool waitForState)
        {
            InvokeServiceMethod(serviceName, "StartService", 10u);
            if (waitForState)
            {
                WaitForServiceState(serviceName, State.Running);
            }
        }

        /// <summary>
        /// With waitForState, the method polls until the service reports Stopped or
        /// ServiceStateTimeout passes.
        /// </summary>
        public void StopService(string serviceName, bool waitForState)
        {
            InvokeServiceMethod(serviceName, "StopService", 5u);
            if (waitForState)
            {
                WaitForServiceState(serviceName, State.Stopped);
            }
        }

        public void CreateService(string serviceName, string displayName, string pathName, bool interactWithDesktop)
        {
            // The service is created to start automatically. Any non-zero code from
            // Win32_Service.Create is thrown with the service name.
            uint result = Wmi(() =>
            {
                using (var serviceClass = new ManagementClass(GetScope(), new ManagementPath("Win32_Service"), null))
                using (var inParameters = serviceClass.GetMethodParameters("Create"))
                {
                    inParameters["Name"] = serviceName;
                    inParameters["DisplayName"] = displayName;
                    inParameters["PathName"] = pathName;
                    inParameters["ServiceType"] = (byte)0x10;
                    inParameters["ErrorControl"] = (byte)1;
                    inParameters["StartMode"] = "Automatic";
                    inParameters["DesktopInteract"] = interactWithDesktop;
                    using (var outParameters = serviceClass.InvokeMethod("Create", inParameters, null))
                    {
                        return ReturnValue(outParameters);
                    }
                }
            }, "creating service '" + serviceName + "'");

            if (result != 0)
            {
                throw new WmiException(Format("Creating the service '{0}' on '{1}' failed with code {2}.", serviceName, HostName, result));
            }
        }

        public void DeleteService(string serviceName, bool stopBeforeDelete)
        {
            // A service that does not exist counts as already deleted, and the method returns
            // without error.
            var service = GetServiceInfo(serviceName);
            if (service == null)
            {
                return;
            }

            // Stopping waits for Stopped, so Delete is not invoked on a service that is still
            // running. A stop that times out throws, and Delete is never called.
            if (stopBeforeDelete && service.State != State.Stopped)
            {
                StopService(serviceName, true);
            }

            // With uint.MaxValue as the accepted code, only 0 or uint.MaxValue pass; any other
            // code throws.
            InvokeServiceMethod(serviceName, "Delete", uint.MaxValue);
        }

        /// <summary>
        /// Works only for drive-letter paths; anything without ":" as its second character throws.
        /// For example, "C:\a\b" on HOST gives "\\HOST\C$\a\b".
        /// </summary>
        private static string ToAdminSharePath(string hostName, string localPath)
        {
            if (localPath.Length < 2 || localPath[1] != ':')
            {
                throw new WmiException(Format("'{0}' is not a local path of '{1}'.", localPath, hostName));
            }

            return Format(@"\\{0}\{1}${2}", hostName, localPath[0], localPath.Substring(2));
        }

        /// <summary>
        /// Matches the exact, case-sensitive State strings of Win32_Service. Anything else,
        /// including null, becomes Unknown.
        /// </summary>
        private static State ToState(string state)
        {
            switch (state)
            {
                case "Stopped": return State.Stopped;
                case "Start Pending": return State.StartPending;
                case "Stop Pending": return State.StopPending;
                case "Running": return State.Running;
                case "Continue Pending": return State.ContinuePending;
                case "Pause Pending": return State.PausePending;
                case "Paused": return State.Paused;
                default: return State.Unknown;
            }
        }

        private static ProcessInfo ToProcessInfo(ManagementBaseObject process)
        {
            return new ProcessInfo
            {
                ProcessId = AsUInt(process["ProcessId"]),
                Name = AsString(process["Name"]),
                CommandLine = AsString(process["CommandLine"]),
            };
        }

        /// <summary>
        /// Entries whose version is missing or does not parse are dropped.
        /// </summary>
        private static void AddFramework(List<NetFrameworkInfo> frameworks, string name, string version)
        {
            var parsed = ParseVersion(version);
            if (parsed != null)
            {
                frameworks.Add(new NetFrameworkInfo { Name = name, Version = parsed });
            }
        }

        /// <summary>
        /// For example, "4.8.09032" parses, while "" or a single number like "4" gives null,
        /// because Version needs at least major and minor parts.
        /// </summary>
        private static Version ParseVersion(string version)
        {
            Version parsed;
            return !string.IsNullOrEmpty(version) && Version.TryParse(version, out parsed) ? parsed : null;
        }

        /// <summary>
        /// A missing out-parameter object or ReturnValue counts as 0, which every caller here
        /// treats as success.
        /// </summary>
        private static uint ReturnValue(ManagementBaseObject outParameters)
        {
            return outParameters == null || outParameters["ReturnValue"] == null
                ? 0
                : Convert.ToUInt32(outParameters["ReturnValue"], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null when the class has no such property.
        /// </summary>
        private static object TryGet(ManagementBaseObject managementObject, string propertyName)
        {
            try
            {
                return managementObject[propertyName];
            }
            catch (ManagementException)
            {
                // OSArchitecture is not there before Windows Vista.
                return null;
            }
        }

        private static string AsString(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// null becomes 0; any other value goes through Convert.ToUInt32.
        /// </summary>
        private static uint AsUInt(object value)
        {
            return value == null ? 0 : Convert.ToUInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The file system Win32_Volume names ("NTFS", "ReFS", "FAT32", "CSVFS"); Unknown when none, Unrecognized when no value has that name.</summary>
        private static FileSystemType AsFileSystemType(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return FileSystemType.Unknown;
            }

            // The value is trimmed and parsed ignoring case, so " ntfs" matches a member named
            // NTFS if the enum has one. Enum.TryParse also accepts numeric text.
            FileSystemType fileSystem;
            return Enum.TryParse(value.Trim(), true, out fileSystem) ? fileSystem : FileSystemType.Unrecognized;
        }

        /// <summary>The StartMode of Win32_Service ("Auto", "Manual", "Disabled", "Boot", "System"); Unknown for any other.</summary>
        private static StartMode AsStartMode(string value)
        {
            StartMode startMode;
            // Same trimming and case-insensitive parse as AsFileSystemType; null or empty input
            // gives Unknown.
            return !string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out startMode) ? startMode : StartMode.Unknown;
        }

        private static ulong AsULong(object value)
        {
            return value == null ? 0 : Convert.ToUInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// WQL string literals here are quoted with ' and use backslash escapes, so both characters
        /// are escaped; for example, C:\it's becomes C:\\it\'s. null becomes an empty literal.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty).Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// Replaces every occurrence ignoring case. For example, "%windir%;%WINDIR%\x" with
        /// "C:\Windows" gives "C:\Windows;C:\Windows\x".
        /// </summary>
        private static string ReplaceIgnoreCase(string value, string oldValue, string newValue)
        {
            int index;
            while ((index = value.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                value = value.Substring(0, index) + newValue + value.Substring(index + oldValue.Length);
            }

            return value;
        }

        /// <summary>
        /// Invariant culture keeps numbers in queries and messages independent of the thread
        /// culture.
        /// </summary>
        private static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Falls back to C:\Windows when the query gives no row or no value, so the result is never
        /// null.
        /// </summary>
        private string GetWindowsDirectory()
        {
            return ExecuteQuery("SELECT WindowsDirectory FROM Win32_OperatingSystem").Select(os => AsString(os["WindowsDirectory"])).FirstOrDefault()
                ?? @"C:\Windows";
        }

        /// <summary>
        /// Returns the subkey names of an HKLM key, or an empty array when the call returns
        /// non-zero or no names.
        /// </summary>
        private IEnumerable<string> EnumRegistryKeys(string keyPath)
        {
            return Wmi(() =>
            {
                using (var registry = new ManagementClass(GetRegistryScope(), new ManagementPath("StdRegProv"), null))
                using (var inParameters = registry.GetMethodParameters("EnumKey"))
                {
                    inParameters["hDefKey"] = HkeyLocalMachine;
                    inParameters["sSubKeyName"] = keyPath;
                    using (var outParameters = registry.InvokeMethod("EnumKey", inParameters, null))
                    {
                        return ReturnValue(outParameters) == 0 && outParameters["sNames"] != null
                            ? (string[])outParameters["sNames"]
                            : new string[0];
                    }
                }
            }, "listing registry key '" + keyPath + "'");
        }

        /// <summary>
        /// The instance is looked up first because the service methods are invoked on it; a missing
        /// service throws. The thrown WmiException also carries the numeric result.
        /// </summary>
        private void InvokeServiceMethod(string serviceName, string methodName, uint alreadyDoneCode)
        {
            var service = ExecuteQuery(Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", Escape(serviceName))).OfType<ManagementObject>().FirstOrDefault();
            if (service == null)
            {
                throw new WmiException(Format("There is no service '{0}' on '{1}'.", serviceName, HostName));
            }

            uint result = Wmi(() =>
            {
                using (var outParameters = service.InvokeMethod(methodName, null, null))
                {
                    return ReturnValue(outParameters);
                }
            }, methodName + " of '" + serviceName + "'");

            // 10: the service already runs; 5: it can't accept the control (already stopped).
            if (result != 0 && result != alreadyDoneCode)
            {
                throw new WmiException(Format("{0} of the service '{1}' on '{2}' failed with code {3}.", methodName, serviceName, HostName, result), result);
            }
        }

        /// <summary>
        /// Polls with Thread.Sleep, so the wait cannot be cancelled. A service that disappears
        /// reads as null and is polled until the deadline. The state is checked before the
        /// deadline, so a state reached on the last poll still counts.
        /// </summary>
        private void WaitForServiceState(string serviceName, State state)
        {
            var deadline = DateTime.UtcNow + ServiceStateTimeout;
            while (true)
            {
                var service = GetServiceInfo(serviceName);
                if (service != null && service.State == state)
                {
                    return;
                }

                if (DateTime.UtcNow > deadline)
                {
                    throw new WmiException(Format("The service '{0}' on '{1}' did not reach the state {2} within {3}.", serviceName, HostName, state, ServiceStateTimeout));
                }

                Thread.Sleep(PollInterval);
            }
        }

        private ManagementScope GetScope()
        {
            lock (_lock)
            {
                if (_scope == null)
                {
                    // Connecting inside the lock makes other threads wait for the first connection
                    // instead of opening their own.
                    _scope = Connect(_scopePath);
                }

                return _scope;
            }
        }

        /// <summary>
        /// StdRegProv lives in root\default, so the registry gets its own connection with the same
        /// options.
        /// </summary>
        private ManagementScope GetRegistryScope()
        {
            lock (_lock)
            {
                if (_registryScope == null)
                {
                    _registryScope = Connect(@"\root\default");
                }

                return _registryScope;
            }
        }

        private ManagementScope Connect(string scopePath)
        {
            return Wmi(() =>
            {
                // Impersonate and EnablePrivileges apply to both scopes. The authentication level
                // comes from the constructor, which defaults to PacketPrivacy.
                var options = new ConnectionOptions
                {
                    Authentication = _authenticationLevel,
                    Impersonation = ImpersonationLevel.Impersonate,
                    EnablePrivileges = true,
                };

                // Credentials are sent only to a remote host when a user name is given; otherwise
                // the connection runs as the current process identity.
                if (!IsLocal && !string.IsNullOrEmpty(UserName))
                {
                    options.Username = UserName;
                    options.Password = Password;
                }

                // For example, HostName "HOST" with "\root\cimv2" gives "\\HOST\root\cimv2".
                // Connecting here makes failures surface inside Wmi now, not at the first query.
                var scope = new ManagementScope(Format(@"\\{0}{1}", HostName, scopePath), options);
                scope.Connect();
                return scope;
            }, "connecting to " + scopePath);
        }

        /// <summary>
        /// Exceptions of the listed kinds are rethrown as WmiException, with the host and the step
        /// in the message and the original as the inner exception. Other exceptions, such as
        /// IOException, pass through unchanged.
        /// </summary>
        private T Wmi<T>(Func<T> action, string what)
        {
            try
            {
                return action();
            }
            catch (Exception ex) when (ex is ManagementException || ex is COMException || ex is UnauthorizedAccessException ||
                                       ex is NotImplementedException || ex is PlatformNotSupportedException || ex is TypeInitializationException)
            {
                throw new WmiException(Format("WMI on '{0}' failed ({1}): {2}", HostName, what, ex.Message), ex);
            }
        }
    }
}
