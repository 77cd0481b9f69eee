/*
 * Deploys, upgrades, removes and checks a storage service on a Linux host over SSH, as the Linux
 * side of a deploy session. Every remote operation goes through WithRemoteLinuxMachine, which
 * takes a cached connection from Connect, runs a callback and then releases the connection.
 * Connect also refreshes the remote home directory and the temporary installer folder held in
 * fields. ValidateRemoteHostSuits and ValidateO3EDeploymentDestinations write the distributive,
 * volume list and volume paths into the Linux configuration, and the deploy step later reads those
 * paths. Installation copies RPM files into the temp folder and installs them; a fresh install
 * then runs a configuration command and rolls back by package removal if it fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Ssh;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Resources;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment.Linux
{
    public class O3EDeploySessionLinux : O3EDeploySessionBase, IO3EDeploySession
    {
        /// <summary>
        /// Lowest accepted CentOS-based version; ValidateRemoteHostSuits rejects hosts reporting,
        /// for example, 7.2.
        /// </summary>
        private static readonly Version MinimalCentosVersion = new Version(7, 3);
        /// <summary>
        /// One-minute limit shared by the start command and the status command.
        /// </summary>
        private static readonly TimeSpan _serviceStartTimeout = TimeSpan.FromMinutes(1.0);

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Local folder holding the RPM installers; when null, PushInstallationFilesToRemote falls
        /// back to a folder next to the running assembly.
        /// </summary>
        private readonly string _installersLocation;
        /// <summary>
        /// Set by every Connect call as "&lt;home&gt;/.storage_server_installation_files", so it is
        /// only valid after a connection has been opened on this instance.
        /// </summary>
        private string _tempDirectoryName;
        /// <summary>
        /// Remote home directory resolved by Connect with readlink; null until the first
        /// connection.
        /// </summary>
        private string _userHome;

        public O3EDeploySessionLinux(IO3ESessionFactory sessionFactory,
            IO3ERepositoryService repositoryService,
            string installersLocation = null)
            : base(repositoryService, sessionFactory)
        {
            _installersLocation = installersLocation;
        }

        /// <summary>
        /// Casts the base Configuration, so every member below needs it to be an
        /// O3EDeployConfigurationLinux; any other type throws InvalidCastException on first use.
        /// </summary>
        private O3EDeployConfigurationLinux SpecificConfiguration
        {
            get { return (O3EDeployConfigurationLinux) Configuration; }
        }

        /// <summary>
        /// Works out the remote state in three steps: is the service installed, can it be brought
        /// up, and otherwise is the storage-server package present.
        /// </summary>
        public override TargetMachineInfo GetServiceState()
        {
            TargetMachineInfo result;

            // No installed service means the host is reported as autonomous, without any start
            // attempt.
            if (!CheckServiceExists())
            {
                _logger.Info("Service is not present on remote machine.");
                return new TargetMachineInfo
                {
                    TargetMachineState = TargetMachineState.AutonomousMode,
                    OperationSystemType = Configuration.IsLinux() ? OSType.Linux : OSType.Windows
                };
            }

            // A running (or successfully started) service lets the base class read the real state;
            // a timeout there drops through to the package check below.
            if (TryStartService())
            {
                try
                {
                    result = base.GetServiceState();
                    return result;
                }
                catch (TimeoutException)
                {
                    // I believe this is a bug to catch timeout error on reading status and
                    // fallback to getting status over ssh.
                }
            }

            // Reached when the service exists but could not be started or read.
            try
            {
                // Throws when the storage-server package is missing; that exception, like any
                // other here, is turned into ServicePresentButUnavailable by the catch below.
                EnsureServiceInstalledByCore();
                // Switches the session to central-management mode, so later calls on this
                // configuration see that mode together with the upgrade-needed state.
                Configuration.ServiceDeployMode = O3EServiceDeployMode.CentralManagementServer;
                result = new TargetMachineInfo
                {
                    TargetMachineState = TargetMachineState.UpgradeForLinuxNeededUnderCore,
                    OperationSystemType = Configuration.IsLinux() ? OSType.Linux : OSType.Windows
                };
            }
            catch (Exception)
            {
                _logger.Info("Service is present on remote machine but start attempt failed.");
                throw new O3EServerInstallationException(O3ELocalization.ServicePresentButUnavailable);
            }

            return result;
        }

        /// <summary>
        /// Returns true when the service answers the status command, starting it first if needed,
        /// all on one connection.
        /// </summary>
        public bool TryStartService()
        {
            return WithRemoteLinuxMachine(remote =>
            {
                try
                {
                    // Short-circuits: an already running service skips the start; otherwise the
                    // status is checked again only when the start command exited with 0.
                    return GetServiceStatus(remote) || StartService(remote) && GetServiceStatus(remote);
                }
                catch (TimeoutException)
                {
                    _logger.Warn(
                        "O3E service start attempt timed out. It happens... But still service may be started, checking if it's so.");
                    // A start that timed out may still have succeeded, so the status is checked
                    // once more; a timeout here is not caught and reaches the caller.
                    return GetServiceStatus(remote);
                }
            });
        }

        /// <summary>
        /// Throws O3EServerInstallationException when the storage-server package is not installed;
        /// returns normally otherwise.
        /// </summary>
        public void EnsureServiceInstalledByCore()
        {
            WithRemoteLinuxMachine(remote =>
            {
                if (!remote.PackageManager.CheckIfPackageInstalled("storage-server"))
                {
                    throw new O3EServerInstallationException(O3EDeploymentLocalization.ServiceInstallationNotVerified);
                }
            });
        }

        public bool CheckServiceExists()
        {
            // Asks the remote service manager about the "ocards" service; the meaning of the true
            // argument belongs to CheckIfServiceInstalled.
            return WithRemoteLinuxMachine(remote => remote.ServiceManager.CheckIfServiceInstalled("ocards", true));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need all.")]
        public bool TryConnect(bool throwOnInvalidCredentials = true)
        {
            try
            {
                // The callback does nothing; success depends only on Connect, including its
                // readlink command, completing without an exception.
                return WithRemoteLinuxMachine(remote => true);
            }
            catch (Exception ex)
            {
                // Only the inner exception is tested, so an authentication exception thrown
                // directly, not wrapped, is swallowed like any other.
                if ((ex.InnerException is Renci.SshNet.Common.SshAuthenticationException) &&
                    throwOnInvalidCredentials)
                {
                    throw new SshException(O3ELocalization.ConnectionFailedInvalidCreds);
                }
            }

            return false;
        }

        /// <summary>
        /// Fresh install: installs packages and then runs the post-install configuration.
        /// </summary>
        public void DeployService()
        {
            DeployO3EServiceInternal(false);
        }

        public void RemoveService()
        {
            RemoveO3EServiceInternal();
        }

        /// <summary>
        /// Same package installation as DeployService but skips the configuration step, so existing
        /// configuration on the host is left untouched.
        /// </summary>
        public void UpgradeService()
        {
            DeployO3EServiceInternal(true);
        }

        /// <summary>
        /// No repository layout check is done on Linux; the result is always true.
        /// </summary>
        public bool IsRepositoryStructureValid()
        {
            return true;
        }

        /// <summary>
        /// Checks privileges, OS and resources in one connection; privilege and OS problems throw
        /// at once, while RAM and core shortfalls are collected so both can be reported together.
        /// </summary>
        public void ValidateRemoteHostSuits()
        {
            string errors = string.Empty;

            WithRemoteLinuxMachine(remote =>
            {
                if (!remote.CheckIfUserHasSudoPrivileges())
                {
                    throw new O3EServerInstallationException(SafeFormatter.Format(O3ELocalization.Culture,
                        O3ELocalization.UserHasNoAdministrativePrivileges,
                        SpecificConfiguration.FullUserName,
                        SpecificConfiguration.HostName));
                }

                // A non-zero exit from a plain directory listing is taken as a host that cannot
                // run the expected shell commands.
                int result = remote.ExecuteCommand("ls /").ExitCode;
                if (result != 0)
                {
                    throw new O3EServerInstallationException(O3ELocalization.O3EDeployWrongOS);
                }

                // Both conditions are required: CentOS 7 family and a version of at least 7.3.
                if (!remote.OperatingSystem.IsCentos7Based() ||
                    remote.GetCentosBasedDistributiveVersion() < MinimalCentosVersion)
                {
                    throw new O3EServerInstallationException(O3ELocalization.O3EDeployWrongOS);
                }

                // Stored for later steps only after the OS checks pass.
                SpecificConfiguration.Distributive = remote.OperatingSystem;

                ulong ramSize = remote.GetAmountOfRam();
                // 17179869184 bytes is 16 GiB; a host with 8 GiB adds a memory message to errors.
                if (ramSize < 17179869184UL)
                {
                    errors += string.Format(CultureInfo.InvariantCulture,
                        O3ELocalization.O3EDeployMemoryLimit,
                        BytesFormatter.Format(17179869184UL),
                        BytesFormatter.Format(ramSize));
                }

                int procCount = remote.GetAmountOfProcessorCores();
                // Fewer than 4 cores adds a message showing required and found counts, for example
                // 4 and 2.
                if (procCount < 4)
                {
                    errors += string.Format(CultureInfo.InvariantCulture,
                        O3ELocalization.O3EDeployProcessorCoresLimit,
                        4,
                        procCount);
                }

                if (!string.IsNullOrEmpty(errors))
                {
                    throw new O3EServerInstallationException(errors);
                }
            });
        }

        /// <summary>
        /// Runs a disk benchmark on the repository folder and, when given, on the dictionary and
        /// journal paths; each failed benchmark adds a DiskTooSlow message and the collected
        /// messages are thrown together.
        /// </summary>
        public void TestRepositoryDrivesPerformance(string repositoryPath, string journalsPath,
            string dictionaryPath)
        {
            string errors = string.Empty;

            // The benchmark runs in "<repositoryPath>/ocaroot": trailing slashes are trimmed and
            // the local directory separator is removed, so "/data/" on a machine whose separator
            // is a backslash becomes "/data/ocaroot".
            if (!TestDrivePerformance(string.Format(CultureInfo.InvariantCulture, "{0}/ocaroot",
                repositoryPath.TrimEnd('/').Replace(Path.DirectorySeparatorChar.ToString(), string.Empty))))
            {
                errors += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, repositoryPath);
            }

            if (!string.IsNullOrEmpty(dictionaryPath))
            {
                if (!TestDrivePerformance(dictionaryPath))
                {
                    errors += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, dictionaryPath);
                }
            }

            if (!string.IsNullOrEmpty(journalsPath))
            {
                if (!TestDrivePerformance(journalsPath))
                {
                    errors += string.Format(CultureInfo.InvariantCulture, O3ELocalization.DiskTooSlow, journalsPath);
                }
            }

            if (!string.IsNullOrEmpty(errors))
            {
                // Clears the cached volume list so the next destination validation reads volumes
                // from the host again.
                SpecificConfiguration.Volumes = null;
                throw new O3EServerInstallationException(errors);
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
            Justification = "Go away...")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Wish you had an AI, maybe then you could understand that it's needed, but since you have none, I'll just suppress you.")]
        public void ValidateO3EDeploymentDestinations(string repositoryPath, string journalsPath,
            string dictionaryPath, string installPath = null)
        {
            SpecificConfiguration.O3EVolumePath = repositoryPath;
            SpecificConfiguration.DictionaryFilePath = dictionaryPath;
            SpecificConfiguration.JournalVolumePath = journalsPath;
            string errors = string.Empty;

            // The volume list is read from the host only when no earlier call left one cached.
            if (SpecificConfiguration.Volumes == null)
            {
                WithRemoteLinuxMachine(remote => SpecificConfiguration.Volumes = remote.GetAllVolumes().ToList());
            }

            // 104857600 bytes is 100 MiB of free space, needed for the binaries folder and the
            // user home; these two checks accept any file system.
            errors += ValidateDeployPath("/usr/local/bin", 104857600, O3ELocalization.O3EDeployInstallPathInvalid);
            // _userHome is only set by Connect, so this check relies on a connection having
            // already been opened on this instance.
            errors += ValidateDeployPath(_userHome, 104857600, O3ELocalization.O3EDeployInstallPathInvalid);

            // Repository folder is checked as "<repositoryPath>/ocaroot", built the same way as in
            // TestRepositoryDrivesPerformance, and needs 536870912000 bytes (500 GiB) free on
            // ext4.
            errors += ValidateDeployPath(
                string.Format(CultureInfo.InvariantCulture, "{0}/ocaroot",
                    SpecificConfiguration.O3EVolumePath.TrimEnd('/')
                        .Replace(Path.DirectorySeparatorChar.ToString(), string.Empty)),
                536870912000UL, O3ELocalization.O3EDeployRepositoryPathInvalid,
                FileSystemType.Ext4);

            if (!string.IsNullOrEmpty(SpecificConfiguration.DictionaryFilePath))
            {
                // Dictionary path, when given, needs 139586437120 bytes (130 GiB) free on ext4.
                errors += ValidateDeployPath(SpecificConfiguration.DictionaryFilePath,
                    139586437120UL,
                    O3ELocalization.O3EDeployDictionaryPathInvalid,
                    FileSystemType.Ext4);
            }

            if (!string.IsNullOrEmpty(SpecificConfiguration.JournalVolumePath))
            {
                // Journal path, when given, needs 100 MiB free on ext4.
                errors += ValidateDeployPath(SpecificConfiguration.JournalVolumePath,
                    104857600UL,
                    O3ELocalization.O3EDeployJournalsPathInvalid, FileSystemType.Ext4);
            }

            if (!string.IsNullOrEmpty(errors))
            {
                // Dropping the cached volumes forces a fresh read on the next attempt, after the
                // user may have changed mounts.
                SpecificConfiguration.Volumes = null;
                throw new O3EServerInstallationException(errors);
            }
        }

        /// <summary>
        /// Returns true only when both fio benchmarks on the given directory pass their IOPS
        /// threshold.
        /// </summary>
        private bool TestDrivePerformance(string path)
        {
            return WithRemoteLinuxMachine(remote =>
            {
                // A missing directory is created with parents; any failure there is reported as a
                // volume path error.
                if (!remote.DirectoryExists(path))
                {
                    try
                    {
                        remote.CreateDirectoryWithParents(path);
                    }
                    catch (Exception)
                    {
                        throw new O3EServerInstallationException(O3EDeploymentLocalization.PathErrorO3EVolumeLinux);
                    }
                }

                // fio is installed from the package manager when missing; if the repository does
                // not offer it either, the check fails with IOToolNotFound.
                if (!remote.PackageManager.CheckIfPackageInstalled("fio"))
                {
                    if (!remote.PackageManager.CheckIfPackageAvailable("fio"))
                    {
                        throw new O3EServerInstallationException(O3ELocalization.IOToolNotFound);
                    }
                    remote.PackageManager.InstallPackage("fio");
                }

                // The trimmed ExitSignal text of "which fio" is used as the path of the fio
                // executable.
                string fioPath = remote.ExecuteCommand("which fio").ExitSignal.Trim();
                string filePath = path + Path.AltDirectorySeparatorChar + "testFile";
                // First run uses readwrite=write with 4k blocks for 60 seconds after a 4-second
                // ramp; fio's JSON output is piped to python, which exits 0 only when the write
                // IOPS exceed 2000.
                int randomWriteTestResult = remote.ExecuteCommand(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} --randrepeat=1 --ioengine=libaio --direct=1 --gtod_reduce=1 --name=test --filename={1} --bs=4k --iodepth=256 --size=5G --readwrite=write --ramp_time=4 --runtime=60 --time_based --thread --output-format=json | python -c \"import sys, json; exit(0) if int(json.load(sys.stdin)['jobs'][0]['write']['iops']) > {2} else exit(1)\"",
                            fioPath,
                            QuoteForShell(filePath),
                            2000),
                        ElevationRequestStrategy.Elevated)
                    .ExitCode;
                // Second run uses readwrite=randwrite on the same file with a threshold of 850
                // IOPS; together the two runs take over two minutes per path.
                int sequentialWriteTestResult = remote.ExecuteCommand(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} --randrepeat=1 --ioengine=libaio --direct=1 --gtod_reduce=1 --name=test --filename={1} --bs=4k --iodepth=256 --size=5G --readwrite=randwrite --ramp_time=4 --runtime=60 --time_based --thread --output-format=json | python -c \"import sys, json; exit(0) if int(json.load(sys.stdin)['jobs'][0]['write']['iops']) > {2} else exit(1)\"",
                            fioPath,
                            QuoteForShell(filePath),
                            850),
                        ElevationRequestStrategy.Elevated)
                    .ExitCode;

                // Removes the up-to-5G test file shared by both runs.
                remote.DeleteFile(filePath);

                return randomWriteTestResult == 0 && sequentialWriteTestResult == 0;
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I catch during rollback. It will throw in 99% of cases. And it's ok.")]
        private void DeployO3EServiceInternal(bool isUpgrade)
        {
            WithRemoteLinuxMachine(remote =>
            {
                // The repository volume path must exist before installation; it is created when
                // missing.
                if (!remote.DirectoryExists(SpecificConfiguration.O3EVolumePath))
                {
                    try
                    {
                        remote.CreateDirectoryWithParents(SpecificConfiguration.O3EVolumePath);
                    }
                    catch (Exception)
                    {
                        throw new O3EServerInstallationException(O3EDeploymentLocalization.PathErrorO3EVolumeLinux);
                    }
                }

                string[] packagesToInstall;
                // The openSUSE check runs first, and the CentOS 5 test runs before the general
                // CentOS test so a CentOS 5 host gets its own package list.
                if (remote.OperatingSystem.IsOpensuseBased())
                {
                    packagesToInstall = O3EServiceDeploymentConstants.PackagesToInstallSuse;
                }
                else if (remote.OperatingSystem.IsCentos5Based())
                {
                    packagesToInstall = O3EServiceDeploymentConstants.PackagesToInstallCentos5;
                }
                else if (remote.OperatingSystem.IsCentosBased())
                {
                    packagesToInstall = O3EServiceDeploymentConstants.PackagesToInstallCentos;
                }
                else
                {
                    throw new O3EServerInstallationException(O3ELocalization.OperatingSystemUnknown);
                }

                OperatingSystemCommandResult result;
                try
                {
                    // Recreates the temp folder and copies the chosen RPM files into it.
                    PushInstallationFilesToRemote(remote, packagesToInstall);

                    // Runs a separate cd into the quoted temp folder before the local install of
                    // "*.rpm".
                    remote.ExecuteCommand(string.Format(CultureInfo.InvariantCulture, "cd {0}", QuoteForShell(_tempDirectoryName)));

                    result = remote.PackageManager.InstallLocalPackage("*.rpm");
                }
                catch (Exception ex)
                {
                    // Any exception here is logged and rethrown unchanged.
                    _logger.ErrorException(ex, "O3E server installation failed.");
                    throw;
                }

                // A non-zero install exit code logs the command output and errors, then throws
                // ServiceInstallationFailedLinux.
                if (result.ExitCode != 0)
                {
                    _logger.Error("O3E server installation failed.");
                    _logger.Error("O3E server installation output: {0}", result.ExitSignal);
                    _logger.Error("O3E server installation errors: {0}", result.ErrorMessage);
                    throw new O3EServerInstallationException(O3EDeploymentLocalization.ServiceInstallationFailedLinux);
                }

                if (!isUpgrade)
                {
                    // Defaults, with O3EVolumePath "/data": journals go to
                    // "/data/ocaroot/journals/journal" and the dictionary to "/data/ocaroot/dict".
                    if (string.IsNullOrEmpty(SpecificConfiguration.JournalVolumePath))
                    {
                        SpecificConfiguration.JournalVolumePath = string.Format(CultureInfo.InvariantCulture,
                            "{0}/ocaroot/journals/journal", SpecificConfiguration.O3EVolumePath);
                    }

                    if (string.IsNullOrEmpty(SpecificConfiguration.DictionaryFilePath))
                    {
                        SpecificConfiguration.DictionaryFilePath = string.Format(CultureInfo.InvariantCulture,
                            "{0}/ocaroot/dict", SpecificConfiguration.O3EVolumePath);
                    }

                    // Paths are shell-quoted for the configuration command; the key length is
                    // inserted as is.
                    string command = string.Format(
                        CultureInfo.InvariantCulture,
                        O3EServiceDeploymentConstants.ConfigureServerAfterInstallFormat,
                        QuoteForShell(SpecificConfiguration.O3EVolumePath),
                        SpecificConfiguration.KeyLength,
                        QuoteForShell(SpecificConfiguration.JournalVolumePath),
                        QuoteForShell(SpecificConfiguration.DictionaryFilePath));

                    result = remote.ExecuteCommand(command, ElevationRequestStrategy.Elevated);
                    if (result.ExitCode != 0)
                    {
                        _logger.Error("O3E server configuration failed.");
                        _logger.Error("O3E server configuration output: {0}", result.ExitSignal);
                        _logger.Error("O3E server configuration errors: {0}", result.ErrorMessage);

                        // Rollback removes the installed packages and the config file, through a
                        // second connection opened by RemoveO3EServiceInternal.
                        RemoveO3EServiceInternal();

                        // The message shown to the user includes both the command output and its
                        // error text.
                        string errorMsg = string.Format(CultureInfo.InvariantCulture,
                            O3EDeploymentLocalization.ServiceConfigurationFailedLinux, result.ExitSignal,
                            result.ErrorMessage);
                        throw new O3EServerInstallationException(errorMsg);
                    }
                }
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I catch during rollback. It will throw in 99% of cases. And it's ok.")]
        private void RemoveO3EServiceInternal()
        {
            WithRemoteLinuxMachine(remote =>
            {
                string[] packagesToRemove;
                if (remote.OperatingSystem.IsCentosBased() ||
                    remote.OperatingSystem.IsOpensuseBased())
                {
                    packagesToRemove = O3EServiceDeploymentConstants.PackagesToRemoveOnRpmBasedSystems;
                }
                else
                {
                    throw new O3EServerInstallationException(O3ELocalization.OperatingSystemUnknown);
                }

                // A failed removal is only logged, so the loop goes on with the remaining packages
                // and the config file is still deleted.
                foreach (string package in packagesToRemove)
                {
                    OperatingSystemCommandResult result = remote.PackageManager.RemovePackage(package);
                    if (result.ExitCode != 0)
                    {
                        // Logs only the last '/'-separated segment of the package entry.
                        _logger.Error("{0} package remove failed.", package.Split('/').Last());
                        _logger.Error("{0} package remove output: {1}", package.Split('/').Last(),
                            result.ExitSignal);
                        _logger.Error("{0} package remove errors: {1}", package.Split('/').Last(),
                            result.ErrorMessage);
                    }
                }

                remote.DeleteFile("/etc/oca.cfg");
            });
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "It will be disposed later.")]
        private RemoteLinuxMachine Connect()
        {
            SshSessionParameters sessionParameters = new SshSessionParameters
            {
                Host = SpecificConfiguration.HostName,
                Timeout = 120,
                Port = SpecificConfiguration.Port,
                Password = SpecificConfiguration.Password,
                UserName = SpecificConfiguration.UserName
            };

            // Cached shell-channel connection with automatic elevation; WithRemoteLinuxMachine
            // pairs each call with ReleaseCached.
            RemoteLinuxMachine remote = RemoteLinuxMachine.GetCached(sessionParameters, SshChannelType.Shell,
                ElevationRequestStrategy.Auto);
            // readlink -f resolves the home directory to its canonical absolute path; the trimmed
            // ExitSignal text is used as that path.
            _userHome = remote.ExecuteCommand("readlink -f ~/").ExitSignal.Trim();
            _tempDirectoryName = string.Format(CultureInfo.InvariantCulture,
                "{0}/.storage_server_installation_files", _userHome);

            return remote;
        }

        /// <summary>
        /// Runs func on a fresh connection and returns its result; the connection is released in
        /// finally, also when func throws, while a failed Connect leaves nothing to release.
        /// </summary>
        private bool WithRemoteLinuxMachine(Func<RemoteLinuxMachine, bool> func)
        {
            RemoteLinuxMachine remote = null;

            try
            {
                remote = Connect();

                return func.Invoke(remote);
            }
            finally
            {
                if (remote != null)
                {
                    remote.ReleaseCached();
                }
            }
        }

        /// <summary>
        /// Same connect-run-release pattern as the bool overload, for callbacks without a result.
        /// </summary>
        private void WithRemoteLinuxMachine(Action<RemoteLinuxMachine> func)
        {
            RemoteLinuxMachine remote = null;

            try
            {
                remote = Connect();

                func.Invoke(remote);
            }
            finally
            {
                if (remote != null)
                {
                    remote.ReleaseCached();
                }
            }
        }

        /// <summary>
        /// Empties the remote temp folder by deleting and recreating it, so the later "*.rpm"
        /// install only sees the files copied in this call.
        /// </summary>
        private void PushInstallationFilesToRemote(IRemoteLinuxMachine remote, IEnumerable<string> fileSet)
        {
            if (remote.DirectoryExists(_tempDirectoryName)) remote.DeleteDirectory(_tempDirectoryName);
            remote.CreateDirectory(_tempDirectoryName);

            // Directory of the running assembly, or the process working directory when that is
            // null.
            string currentLocation =
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();

            // Default installer folder: parent of that directory plus
            // Installers\StorageServer\Linux.
            string packageLocation = _installersLocation ?? Path.Combine(Directory.GetParent(currentLocation).FullName,
                @"Installers\StorageServer\Linux");

            foreach (var name in fileSet)
            {
                // Each name is joined to the local folder and copied under the same name into the
                // remote temp folder.
                var localFilePath = Path.Combine(packageLocation, name);

                CopyFileToRemote(remote, localFilePath,
                    string.Format(CultureInfo.InvariantCulture, "{0}/{1}", _tempDirectoryName, name));
            }
        }

        /// <summary>
        /// Returns an empty string when path is usable, otherwise one formatted message for the
        /// first failing check: no volume, too little space, wrong file system, or read-only.
        /// </summary>
        private string ValidateDeployPath(string path, ulong requiredSpace, string errorFormat,
            params FileSystemType[] allowedFileSystemTypes)
        {
            // Picks the volume with the longest name that prefixes the path; with volumes "/" and
            // "/data", the path "/data/ocaroot" maps to "/data".
            var matchingDrive = SpecificConfiguration.Volumes
                .Where(x => path.StartsWith(x.Name, StringComparison.Ordinal))
                .OrderByDescending(x => x.Name.Length)
                .FirstOrDefault();

            if (matchingDrive == null)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    errorFormat, O3EDeploymentLocalization.PathErrorNoVolume);
            }

            if (matchingDrive.FreeSpace < requiredSpace)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    errorFormat,
                    string.Format(CultureInfo.InvariantCulture, O3ELocalization.O3EDeployHardDiskNotEnoghtSpace,
                        matchingDrive.Name, BytesFormatter.Format(matchingDrive.FreeSpace),
                        BytesFormatter.Format(requiredSpace)));
            }

            // An empty allowedFileSystemTypes skips this check; otherwise the volume's file system
            // must equal one of the listed types.
            if (allowedFileSystemTypes.Any() &&
                allowedFileSystemTypes.All(x => matchingDrive.FileSystem != x))
            {
                return string.Format(CultureInfo.InvariantCulture,
                    errorFormat,
                    string.Format(CultureInfo.InvariantCulture,
                        O3EDeploymentLocalization.UnsuportedFileSystemLinux,
                        matchingDrive.FileSystem));
            }

            if (!matchingDrive.IsWritable)
            {
                return string.Format(CultureInfo.InvariantCulture, errorFormat,
                    O3EDeploymentLocalization.VolumeErrorMountedReadonly);
            }

            // Empty result lets callers append results without any check.
            return string.Empty;
        }

        /// <summary>
        /// Wraps value in single quotes and turns each inner quote into '\'' so it stays a single
        /// shell word: O'Brien becomes 'O'\''Brien'; null becomes ''.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private static void CopyFileToRemote(IRemoteLinuxMachine remote, string localPath, string remotePath)
        {
            // Opens the remote file over SFTP and the local file for reading; both streams are
            // disposed after the block copy, also on failure.
            using (Stream sftpStream = remote.CreateOrOpenFileForReadWrite(remotePath))
            using (FileStream fileStream = File.OpenRead(localPath))
            {
                fileStream.BlockCopyFile(sftpStream);
            }
        }

        /// <summary>
        /// True when the start command exits with 0 within the one-minute limit.
        /// </summary>
        private static bool StartService(IRemoteLinuxMachine remote)
        {
            return remote.ExecuteCommand(O3EServiceDeploymentConstants.StartO3EServiceCommand,
                _serviceStartTimeout,
                ElevationRequestStrategy.Elevated).ExitCode == 0;
        }

        /// <summary>
        /// True when the status command exits with 0; TryStartService treats that as a running
        /// service.
        /// </summary>
        private static bool GetServiceStatus(IRemoteLinuxMachine remote)
        {
            return remote.ExecuteCommand(O3EServiceDeploymentConstants.CheckServiceStatusCommand,
                _serviceStartTimeout,
                ElevationRequestStrategy.Elevated).ExitCode == 0;
        }
    }
}
