/*
 * Runs shell commands and file operations on a remote Linux machine over an SSH connection opened
 * in the constructor. Every command ends in RunPlain, which runs one command at a time per machine
 * under a lock and reconnects a dropped session. ExecuteCommand uses the elevation strategy to
 * decide whether to wrap a command in sudo, fed with the login password. Facts such as root, sudo
 * rights, distribution and package manager are read remotely on first use and cached, and the
 * package and service managers are built lazily on this instance. A static cache shares one
 * machine per host, port, user, channel and elevation: GetCached counts references, ReleaseCached
 * drops them, and CleanCache or Dispose close connections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// A Linux machine reached over SSH (SSH.NET): commands through an exec channel, elevated
    /// through sudo as the strategy asks, files through SFTP.
    /// </summary>
    public class RemoteLinuxMachine : IRemoteLinuxMachine
    {
        private const int DefaultPort = 22;
        private const uint DefaultTimeoutSeconds = 60;

        /// <summary>
        /// Shared machines under GetCached's key. Every change to this map and to reference counts
        /// happens under CacheLock, so a staleness check and a replacement never interleave.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RemoteLinuxMachine> Cache = new ConcurrentDictionary<string, RemoteLinuxMachine>();
        private static readonly object CacheLock = new object();

        private readonly SshSessionParameters _parameters;
        private readonly SshChannelType _channelType;
        private readonly ElevationRequestStrategy _elevation;
        /// <summary>
        /// Guards the SSH and SFTP clients, so commands, SFTP opens and Disconnect never overlap on
        /// one machine.
        /// </summary>
        private readonly object _syncRoot = new object();
        private SshClient _sshClient;
        private SftpClient _sftpClient;
        /// <summary>
        /// Null for machines built with the constructor; ReleaseCached then disposes instead of
        /// counting.
        /// </summary>
        private string _cacheKey;
        /// <summary>
        /// Holders that got this machine through GetCached and have not released it; read and
        /// changed under CacheLock.
        /// </summary>
        private int _cacheReferences;
        /// <summary>
        /// Remote facts that stay null until first asked for, then are kept for the life of the
        /// instance.
        /// </summary>
        private bool? _isRoot;
        private bool? _hasSudo;
        private LinuxDistribution _operatingSystem;
        private LinuxPackageManagerType? _packageManagerType;
        private ILinuxPackageManager _packageManager;
        private ILinuxServiceManager _serviceManager;
        private bool _disposed;

        /// <summary>
        /// Connects to the machine; failures (unreachable host, refused login) are thrown here.
        /// </summary>
        public RemoteLinuxMachine(SshSessionParameters parameters, SshChannelType channelType, ElevationRequestStrategy elevation)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            _parameters = parameters;
            _channelType = channelType;
            _elevation = elevation;
            // The session opens here, so a new instance is either connected or the constructor has
            // thrown.
            _sshClient = new SshClient(CreateConnectionInfo());
            _sshClient.Connect();
        }

        public SshChannelType ChannelType
        {
            get { return _channelType; }
        }

        public ElevationRequestStrategy Elevation
        {
            get { return _elevation; }
        }

        public LinuxDistribution OperatingSystem
        {
            // /etc/os-release is read on first access only.
            get { return _operatingSystem ?? (_operatingSystem = ReadDistribution()); }
        }

        public LinuxPackageManagerType PackageManagerType
        {
            get
            {
                if (!_packageManagerType.HasValue)
                {
                    _packageManagerType = DetectPackageManager();
                }

                return _packageManagerType.Value;
            }
        }

        public ILinuxPackageManager PackageManager
        {
            // The manager keeps the package manager type detected when it is created.
            get { return _packageManager ?? (_packageManager = new LinuxPackageManager(this, PackageManagerType)); }
        }

        public ILinuxServiceManager ServiceManager
        {
            get { return _serviceManager ?? (_serviceManager = new LinuxServiceManager(this)); }
        }

        /// <summary>
        /// A machine shared by every caller with the same parameters, channel and elevation. Each
        /// GetCached must be matched by ReleaseCached.
        /// </summary>
        public static RemoteLinuxMachine GetCached(SshSessionParameters parameters, SshChannelType channelType, ElevationRequestStrategy elevation)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            // The key leaves out the password: host "db1", port 22 and user "deploy" give
            // "db1:22:deploy:<channel>:<elevation>". A different password is caught by the
            // staleness check below instead.
            string key = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}", parameters.Host, parameters.Port, parameters.UserName, channelType, elevation);
            lock (CacheLock)
            {
                RemoteLinuxMachine machine;
                // An entry is replaced when it was disposed, lost its connection or was made with
                // another password. Disposal is tested first because a disposed machine has no SSH
                // client. A stale entry that others still hold is only dropped from the cache, not
                // disconnected here.
                if (Cache.TryGetValue(key, out machine) && (machine._disposed || !machine._sshClient.IsConnected || machine._parameters.Password != parameters.Password))
                {
                    if (machine._cacheReferences == 0)
                    {
                        machine.Disconnect();
                    }

                    Cache.TryRemove(key, out machine);
                    machine = null;
                }

                if (machine == null)
                {
                    // The new machine connects inside the lock, so concurrent callers with the
                    // same key wait instead of opening a second connection.
                    machine = new RemoteLinuxMachine(parameters, channelType, elevation) { _cacheKey = key };
                    Cache[key] = machine;
                }

                // Every return counts one reference, a new machine included: two callers with the
                // same key get one instance with a count of 2.
                machine._cacheReferences++;
                return machine;
            }
        }

        /// <summary>
        /// Closes every cached machine that nobody holds.
        /// </summary>
        public static void CleanCache()
        {
            lock (CacheLock)
            {
                // Loops over a snapshot so entries can be removed inside the loop; machines with
                // references stay cached and connected.
                foreach (var pair in Cache.ToArray())
                {
                    if (pair.Value._cacheReferences <= 0)
                    {
                        RemoteLinuxMachine removed;
                        Cache.TryRemove(pair.Key, out removed);
                        pair.Value.Disconnect();
                    }
                }
            }
        }

        public void ReleaseCached()
        {
            // A machine built with the constructor has no shared holders, so releasing it closes
            // it.
            if (_cacheKey == null)
            {
                Dispose();
                return;
            }

            lock (CacheLock)
            {
                // Extra releases stop at zero. Reaching zero leaves the connection open until
                // CleanCache or Dispose.
                if (_cacheReferences > 0)
                {
                    _cacheReferences--;
                }
            }
        }

        /// <summary>
        /// Uses the elevation strategy given at construction.
        /// </summary>
        public OperatingSystemCommandResult ExecuteCommand(string command)
        {
            return ExecuteCommand(command, _elevation);
        }

        /// <summary>
        /// No timeout here means RunPlain's default of ten times the connection timeout.
        /// </summary>
        public OperatingSystemCommandResult ExecuteCommand(string command, ElevationRequestStrategy elevation)
        {
            return ExecuteCommand(command, null, elevation);
        }

        /// <summary>Runs a command with the elevation strategy given; the command is stopped when it takes longer than the timeout.</summary>
        public OperatingSystemCommandResult ExecuteCommand(string command, TimeSpan? timeout, ElevationRequestStrategy elevation)
        {
            // Empty strings are rejected with the same exception as null.
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentNullException("command");
            }

            switch (elevation)
            {
                case ElevationRequestStrategy.NeverElevateCommand:
                    return RunPlain(command, timeout);
                case ElevationRequestStrategy.Elevated:
                case ElevationRequestStrategy.Required:
                case ElevationRequestStrategy.Sudo:
                case ElevationRequestStrategy.UseSudo:
                    // These strategies elevate whenever the user is not root, without checking
                    // sudo rights first, so a user without sudo gets sudo's failure as the result.
                    return IsRoot() ? RunPlain(command, timeout) : RunElevated(command, timeout);
                // Runs plainly first. It retries through sudo only when that run fails with a
                // permission message, the user is not root and sudo works. In that case the
                // command runs twice, and whatever the first run did stays done.
                case ElevationRequestStrategy.ElevateOnPermissionsError:
                    var plain = RunPlain(command, timeout);
                    if (plain.ExitCode != 0 && !IsRoot() && IsPermissionError(plain) && CheckIfUserHasSudoPrivileges())
                    {
                        return RunElevated(command, timeout);
                    }

                    return plain;
                default:
                    // Any other strategy, such as PreferredIfPossible, elevates only when the user
                    // is not root and sudo works, and otherwise runs plainly.
                    return IsRoot() || !CheckIfUserHasSudoPrivileges() ? RunPlain(command, timeout) : RunElevated(command, timeout);
            }
        }

        public bool FileExists(string path)
        {
            // True only for an existing regular file, following symlinks.
            return ExecuteCommand("test -f " + Quote(path)).ExitCode == 0;
        }

        public void DeleteFile(string path)
        {
            // rm -f succeeds when the file is missing, so only other failures throw IOException.
            EnsureSuccess(ExecuteCommand("rm -f " + Quote(path)), "rm -f " + path);
        }

        public bool DirectoryExists(string path)
        {
            return ExecuteCommand("test -d " + Quote(path)).ExitCode == 0;
        }

        public void CreateDirectory(string path)
        {
            // Throws when the directory already exists or its parent is missing;
            // CreateDirectoryWithParents accepts both.
            EnsureSuccess(ExecuteCommand("mkdir " + Quote(path)), "mkdir " + path);
        }

        public void CreateDirectoryWithParents(string path)
        {
            EnsureSuccess(ExecuteCommand("mkdir -p " + Quote(path)), "mkdir -p " + path);
        }

        public void DeleteDirectory(string path)
        {
            // Removes the whole tree, and a missing path is not an error.
            EnsureSuccess(ExecuteCommand("rm -rf " + Quote(path)), "rm -rf " + path);
        }

        public Stream CreateOrOpenFileForReadWrite(string path)
        {
            lock (_syncRoot)
            {
                ThrowIfDisposed();
                // SFTP uses a second connection with the same credentials, opened on first use and
                // reopened after a drop. No elevation applies to it, so files are opened as the
                // login user. The caller owns the returned stream.
                if (_sftpClient == null || !_sftpClient.IsConnected)
                {
                    _sftpClient = new SftpClient(CreateConnectionInfo());
                    _sftpClient.Connect();
                }

                return _sftpClient.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
        }

        public void SetExportVariableInFile(string filePath, string name, string value, bool quoteValue)
        {
            // The name must be a shell identifier, which also keeps regex and quote characters out
            // of the grep pattern built below.
            if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                throw new ArgumentException("Invalid variable name.", "name");
            }

            // With quoteValue, double quotes in the value are escaped and the whole value is
            // wrapped: name FOO and value a"b give export FOO="a\"b". Otherwise the value is
            // written verbatim, and null gives an empty value.
            string line = string.Format(CultureInfo.InvariantCulture, "export {0}={1}", name, quoteValue ? "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"" : value);
            // touch makes sure the file exists. grep -v copies every line except earlier exports
            // of the name into a temporary file, and ';' follows it because grep exits 1 when it
            // selects no lines, as with an empty file. The new line is appended, and cat writes
            // the result back into the original file, keeping its owner and mode, before the
            // temporary file is removed.
            string command = string.Format(CultureInfo.InvariantCulture,
                "touch {0} && grep -v -E {1} {0} > {0}.tmp; printf '%s\\n' {2} >> {0}.tmp && cat {0}.tmp > {0} && rm -f {0}.tmp",
                Quote(filePath), Quote("^[[:space:]]*export[[:space:]]+" + name + "="), Quote(line));
            EnsureSuccess(ExecuteCommand(command), "set " + name + " in " + filePath);
        }

        public bool CheckIfUserHasSudoPrivileges()
        {
            if (IsRoot())
            {
                return true;
            }

            if (!_hasSudo.HasValue)
            {
                // The password reaches sudo on standard input with an empty prompt, and -v only
                // validates the credentials, so exit 0 means sudo accepted them. The answer, true
                // or false, is cached.
                _hasSudo = RunPlain("printf '%s\\n' " + Quote(_parameters.Password ?? string.Empty) + " | sudo -S -p '' -v").ExitCode == 0;
            }

            return _hasSudo.Value;
        }

        public bool CheckIfKernelHeadersAvailableForCurrentKernel()
        {
            // Headers count as present when the build directory under the running kernel's module
            // directory exists.
            return RunPlain("test -d /lib/modules/$(uname -r)/build").ExitCode == 0;
        }

        public Version GetCentosBasedDistributiveVersion()
        {
            var result = RunPlain("cat /etc/redhat-release 2>/dev/null || cat /etc/centos-release 2>/dev/null");
            // Takes the numbers after "release": "CentOS Linux release 7.9.2009 (Core)" gives 7.9,
            // and "release 8" gives 8.0. Without such a line, the os-release version is used, then
            // 0.0.
            var match = Regex.Match(result.ExitSignal ?? string.Empty, @"release\s+(\d+)(?:\.(\d+))?");
            if (match.Success)
            {
                return new Version(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                                   match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0);
            }

            return OperatingSystem.Version ?? new Version(0, 0);
        }

        public ulong GetAmountOfRam()
        {
            var result = RunPlain("grep MemTotal /proc/meminfo");
            var match = Regex.Match(result.ExitSignal ?? string.Empty, @"MemTotal:\s*(\d+)\s*kB");
            if (!match.Success)
            {
                throw new InvalidOperationException("Cannot read the amount of memory of " + _parameters.Host + ".");
            }

            // MemTotal is in kilobytes: 16318480 kB gives 16710123520 bytes.
            return ulong.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 1024UL;
        }

        public int GetAmountOfProcessorCores()
        {
            // When nproc fails, the count of processor lines in /proc/cpuinfo is used instead.
            var result = RunPlain("nproc 2>/dev/null || grep -c ^processor /proc/cpuinfo");
            int cores;
            // Output that is not a single integer throws InvalidOperationException.
            if (!int.TryParse((result.ExitSignal ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cores))
            {
                throw new InvalidOperationException("Cannot read the number of processor cores of " + _parameters.Host + ".");
            }

            return cores;
        }

        /// <summary>
        /// df -P keeps each file system on one line, -T adds the type column and -B1 reports bytes.
        /// Awk's fields 2, 5 and 7 are therefore type, available bytes and mount point, with pseudo
        /// file systems left out.
        /// </summary>
        public IEnumerable<VolumeInfo> GetAllVolumes()
        {
            // One line per file system: type, free bytes, mount point.
            var result = RunPlain("df -P -T -B1 -x tmpfs -x devtmpfs -x squashfs -x overlay 2>/dev/null | awk 'NR>1 {print $2, $5, $7}'");
            EnsureSuccess(result, "df");
            // Mount point and options of each mount; "ro" among the options means read-only.
            var mounts = RunPlain("awk '{print $2, $4}' /proc/mounts");
            // A mount point is read-only when "ro" is one of its comma-separated options; lines
            // without exactly two fields are skipped.
            var readOnly = new HashSet<string>(SplitLines(mounts.ExitSignal)
                .Select(l => l.Split(' '))
                .Where(p => p.Length == 2 && p[1].Split(',').Contains("ro"))
                .Select(p => p[0]), StringComparer.Ordinal);
            return ParseVolumes(result.ExitSignal, readOnly).ToList();
        }

        internal static IEnumerable<VolumeInfo> ParseVolumes(string dfOutput, ISet<string> readOnlyMountPoints)
        {
            foreach (var line in SplitLines(dfOutput))
            {
                // Splitting into at most three fields keeps any spaces after the second field
                // inside the mount point. "ext4 52428800 /data" gives Ext4, 52428800 free bytes
                // and /data, writable unless /data is read-only. Lines with fewer fields or a
                // non-numeric size are skipped.
                var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                ulong free;
                if (parts.Length < 3 || !ulong.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out free))
                {
                    continue;
                }

                yield return new VolumeInfo
                {
                    DeviceId = parts[2],
                    Name = parts[2],
                    FileSystem = ParseFileSystemType(parts[0]),
                    FreeSpace = free,
                    IsWritable = !readOnlyMountPoints.Contains(parts[2])
                };
            }
        }

        private static FileSystemType ParseFileSystemType(string type)
        {
            // Matching ignores case. fuseblk, the type FUSE block devices report, counts as NTFS,
            // and vfat counts as FAT32.
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "ext2": return FileSystemType.Ext2;
                case "ext3": return FileSystemType.Ext3;
                case "ext4": return FileSystemType.Ext4;
                case "xfs": return FileSystemType.Xfs;
                case "btrfs": return FileSystemType.Btrfs;
                case "vfat": return FileSystemType.Fat32;
                case "exfat": return FileSystemType.ExFat;
                case "ntfs": case "fuseblk": return FileSystemType.Ntfs;
                default: return FileSystemType.Unrecognized;
            }
        }

        public ulong GetAvailableFreeSpaceOn(string path)
        {
            // Row 2, field 4 of POSIX df output is the available bytes of the file system holding
            // the path. This goes through ExecuteCommand, so the default elevation applies.
            var result = ExecuteCommand("df -P -B1 " + Quote(path) + " | awk 'NR==2 {print $4}'");
            EnsureSuccess(result, "df " + path);
            ulong free;
            if (!ulong.TryParse((result.ExitSignal ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out free))
            {
                throw new InvalidOperationException("Cannot read the free space of '" + path + "' on " + _parameters.Host + ".");
            }

            return free;
        }

        public void Dispose()
        {
            if (_cacheKey != null)
            {
                lock (CacheLock)
                {
                    RemoteLinuxMachine cached;
                    // The entry is removed only when it is this instance, since GetCached may
                    // already have stored a replacement under the key. References held by others
                    // are not checked.
                    if (Cache.TryGetValue(_cacheKey, out cached) && ReferenceEquals(cached, this))
                    {
                        Cache.TryRemove(_cacheKey, out cached);
                    }
                }
            }

            Disconnect();
            GC.SuppressFinalize(this);
        }

        /// <summary>Quotes a value for a POSIX shell: a'b becomes 'a'\''b'.</summary>
        internal static string Quote(string value)
        {
            // Null quotes as an empty argument.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        internal static IEnumerable<string> SplitLines(string text)
        {
            // Splitting on both \n and \r handles CRLF output; lines are trimmed and blank ones
            // dropped.
            return (text ?? string.Empty).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0);
        }

        internal OperatingSystemCommandResult RunPlain(string command, TimeSpan? timeout = null)
        {
            // Holding _syncRoot for the whole command means one command at a time per machine; a
            // dropped session reconnects before the command runs.
            lock (_syncRoot)
            {
                ThrowIfDisposed();
                if (!_sshClient.IsConnected)
                {
                    _sshClient.Connect();
                }

                using (var sshCommand = _sshClient.CreateCommand(command))
                {
                    // Without a timeout, the limit is ten times the connection timeout: 600
                    // seconds with the default of 60.
                    sshCommand.CommandTimeout = timeout ?? TimeSpan.FromSeconds(TimeoutSeconds * 10);
                    string output = sshCommand.Execute();
                    // A missing exit status becomes -1, so it never reads as success.
                    return new OperatingSystemCommandResult
                    {
                        ExitCode = sshCommand.ExitStatus ?? -1,
                        ExitSignal = output,
                        ErrorMessage = sshCommand.Error
                    };
                }
            }
        }

        private OperatingSystemCommandResult RunElevated(string command, TimeSpan? timeout = null)
        {
            // The password is piped into sudo -S, and -p '' keeps the prompt out of the output. sh
            // -c runs the whole quoted command as root, so pipes and && inside it are elevated
            // too: rm -f '/x' becomes sh -c 'rm -f '\''/x'\'''.
            string elevated = string.Format(CultureInfo.InvariantCulture, "printf '%s\\n' {0} | sudo -S -p '' sh -c {1}", Quote(_parameters.Password ?? string.Empty), Quote(command));
            return RunPlain(elevated, timeout);
        }

        private static bool IsPermissionError(OperatingSystemCommandResult result)
        {
            // Both streams are searched, ignoring case, for either message.
            string text = (result.ErrorMessage ?? string.Empty) + (result.ExitSignal ?? string.Empty);
            return text.IndexOf("Permission denied", StringComparison.OrdinalIgnoreCase) >= 0
                   || text.IndexOf("Operation not permitted", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnsureSuccess(OperatingSystemCommandResult result, string what)
        {
            // Only the exit code decides; the message carries the trimmed standard error.
            if (result.ExitCode != 0)
            {
                throw new IOException(string.Format(CultureInfo.InvariantCulture, "Remote command '{0}' failed with exit code {1}: {2}", what, result.ExitCode, (result.ErrorMessage ?? string.Empty).Trim()));
            }
        }

        private bool IsRoot()
        {
            if (!_isRoot.HasValue)
            {
                // An effective user ID of 0 means root; the answer is cached.
                _isRoot = (RunPlain("id -u").ExitSignal ?? string.Empty).Trim() == "0";
            }

            return _isRoot.Value;
        }

        private LinuxDistribution ReadDistribution()
        {
            var result = RunPlain("cat /etc/os-release 2>/dev/null");
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in SplitLines(result.ExitSignal))
            {
                // Splits KEY=value lines at the first '=' and strips surrounding quotes. Lines
                // without '=', or starting with it, are ignored.
                int index = line.IndexOf('=');
                if (index > 0)
                {
                    values[line.Substring(0, index)] = line.Substring(index + 1).Trim('"', '\'');
                }
            }

            string id;
            string idLike;
            string versionId;
            values.TryGetValue("ID", out id);
            values.TryGetValue("ID_LIKE", out idLike);
            values.TryGetValue("VERSION_ID", out versionId);

            // Without an ID, the older release files are read. CentOS or Red Hat text gives
            // "centos" and SUSE gives "suse". The first number in the text becomes the version:
            // "CentOS release 6.10 (Final)" gives 6.10.
            if (string.IsNullOrEmpty(id))
            {
                var release = RunPlain("cat /etc/redhat-release 2>/dev/null || cat /etc/SuSE-release 2>/dev/null").ExitSignal ?? string.Empty;
                if (release.IndexOf("CentOS", StringComparison.OrdinalIgnoreCase) >= 0 || release.IndexOf("Red Hat", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    id = "centos";
                }
                else if (release.IndexOf("SUSE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    id = "suse";
                }

                var match = Regex.Match(release, @"(\d+)(?:\.(\d+))?");
                versionId = match.Success ? match.Value : null;
            }

            Version version = null;
            if (!string.IsNullOrEmpty(versionId))
            {
                // Only major and minor are kept, each parsed as an integer: VERSION_ID "20.04"
                // gives 20.4, and "9" gives 9.0.
                var match = Regex.Match(versionId, @"^(\d+)(?:\.(\d+))?");
                if (match.Success)
                {
                    version = new Version(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                                          match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0);
                }
            }

            return new LinuxDistribution(id, idLike, version);
        }

        private LinuxPackageManagerType DetectPackageManager()
        {
            // Checks run in this order, so a machine with several tools is classed by the first
            // one found; dnf counts as Yum.
            if (RunPlain("command -v zypper").ExitCode == 0)
            {
                return LinuxPackageManagerType.Zypper;
            }

            if (RunPlain("command -v yum || command -v dnf").ExitCode == 0)
            {
                return LinuxPackageManagerType.Yum;
            }

            if (RunPlain("command -v apt-get").ExitCode == 0)
            {
                return LinuxPackageManagerType.Apt;
            }

            return LinuxPackageManagerType.Unknown;
        }

        private uint TimeoutSeconds
        {
            // 0 means unset and gives 60 seconds. That value is the connection timeout and,
            // multiplied by ten, the default command timeout.
            get { return _parameters.Timeout == 0 ? DefaultTimeoutSeconds : _parameters.Timeout; }
        }

        private ConnectionInfo CreateConnectionInfo()
        {
            // Port 0 means unset and gives 22.
            int port = _parameters.Port == 0 ? DefaultPort : (int)_parameters.Port;
            string password = _parameters.Password ?? string.Empty;
            // Keyboard-interactive answers every prompt with the login password, so login also
            // succeeds where the server offers only that method. Both methods use the same
            // password.
            var keyboard = new KeyboardInteractiveAuthenticationMethod(_parameters.UserName);
            keyboard.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    prompt.Response = password;
                }
            };

            return new ConnectionInfo(_parameters.Host, port, _parameters.UserName, new PasswordAuthenticationMethod(_parameters.UserName, password), keyboard)
            {
                Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
            };
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        private void Disconnect()
        {
            lock (_syncRoot)
            {
                // _disposed makes repeated calls do nothing and makes later commands throw
                // ObjectDisposedException. SFTP is closed before SSH, and both fields are cleared.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (_sftpClient != null)
                {
                    if (_sftpClient.IsConnected)
                    {
                        _sftpClient.Disconnect();
                    }

                    _sftpClient.Dispose();
                    _sftpClient = null;
                }

                if (_sshClient != null)
                {
                    if (_sshClient.IsConnected)
                    {
                        _sshClient.Disconnect();
                    }

                    _sshClient.Dispose();
                    _sshClient = null;
                }
            }
        }
    }
}
