using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using MailboxRestore.Contracts.Common;

namespace MailboxRestore.Implementation.Common
{
    /// <summary>
    /// Knows which Exchange libraries the mailbox restore needs for each Exchange database format, where the
    /// Core keeps them (one folder per version, named like the version: "Exchange2016"), and which of them
    /// are present in a compatible version.
    /// </summary>
    public class RequiredDllService
    {
        private const string DllsFolderName = "ExchangeDlls";

        private readonly string _rootPath;

        public RequiredDllService()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllsFolderName))
        {
        }

        public RequiredDllService(string rootPath)
        {
            _rootPath = rootPath;
        }

        /// <summary>
        /// Returns the folder of the Core that holds the libraries of one Exchange version.
        /// </summary>
        public string GetRequiredDllsPath(EdbFileVersion version)
        {
            return Path.Combine(_rootPath, GetFolderName(version));
        }

        /// <summary>
        /// Returns the libraries needed for every version that <paramref name="version"/> holds, each with the
        /// version found in the Core's folder of its Exchange version (none when the file is missing).
        /// </summary>
        public RequiredDll[] GetRequiredDlls(EdbFileVersion version)
        {
            var result = new List<RequiredDll>();
            foreach (EdbFileVersion single in version.SingleVersions)
            {
                string folder = GetRequiredDllsPath(single);
                foreach (RequiredDll dll in CreateRequiredDlls(single))
                {
                    dll.CurrentFilePath = Path.Combine(folder, dll.FileName);
                    dll.CurrentVersion = ReadFileVersion(dll.CurrentFilePath);
                    result.Add(dll);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Throws <see cref="FileNotFoundException"/> naming every required library of <paramref name="version"/>
        /// that is missing or older than needed.
        /// </summary>
        public void VerifyDlls(EdbFileVersion version)
        {
            string[] missing = GetRequiredDlls(version)
                .Where(dll => !dll.IsOptional && !dll.IsPresentAndCompatible)
                .Select(dll => dll.FileName)
                .ToArray();
            if (missing.Length > 0)
            {
                throw new FileNotFoundException(String.Format(CultureInfo.InvariantCulture,
                    "Exchange libraries missing or of an incompatible version for {0}: {1}", version, String.Join(", ", missing)));
            }
        }

        /// <summary>
        /// Returns the required libraries of <paramref name="version"/> as found in a folder (a local path or a
        /// share), with the version of each file there.
        /// </summary>
        public RequiredDll[] GetRequiredDllsInfoFromDirectory(string directory, string userName, string password, EdbFileVersion version)
        {
            var result = new List<RequiredDll>();
            foreach (EdbFileVersion single in version.SingleVersions)
            {
                foreach (RequiredDll dll in CreateRequiredDlls(single))
                {
                    dll.CurrentFilePath = Path.Combine(directory, dll.FileName);
                    dll.CurrentVersion = ReadFileVersion(dll.CurrentFilePath);
                    result.Add(dll);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the required libraries of <paramref name="version"/> as found on an Exchange server, through
        /// its administrative share of the default Exchange install folder.
        /// </summary>
        public RequiredDll[] GetRequiredDllsInfoFromServer(string hostName, string userName, string password, EdbFileVersion version)
        {
            var result = new List<RequiredDll>();
            foreach (EdbFileVersion single in version.SingleVersions)
            {
                string directory = String.Format(CultureInfo.InvariantCulture, @"\\{0}\C$\Program Files\Microsoft\Exchange Server\{1}\Bin", hostName, GetInstallFolderName(single));
                result.AddRange(GetRequiredDllsInfoFromDirectory(directory, userName, password, single));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Copies each given library from its current path into the Core's folder of its Exchange version.
        /// </summary>
        public void CopyRequiredDlls(RequiredDll[] dlls, string userName, string password)
        {
            if (dlls == null)
            {
                throw new ArgumentNullException("dlls");
            }

            foreach (RequiredDll dll in dlls)
            {
                string folder = GetRequiredDllsPath(dll.ExchangeVersion);
                Directory.CreateDirectory(folder);
                File.Copy(dll.CurrentFilePath, Path.Combine(folder, dll.FileName), true);
            }
        }

        private static IEnumerable<RequiredDll> CreateRequiredDlls(EdbFileVersion version)
        {
            if (version == EdbFileVersion.Ex2007 || version == EdbFileVersion.Ex2010)
            {
                string major = version == EdbFileVersion.Ex2007 ? "8.0" : "14.0";
                yield return new RequiredDll { FileName = "ese.dll", ExchangeVersion = version, MinRequiredVersion = new Version(major) };
                yield return new RequiredDll { FileName = "jcb.dll", ExchangeVersion = version, MinRequiredVersion = new Version(major) };
                yield return new RequiredDll { FileName = "exchmem.dll", ExchangeVersion = version, MinRequiredVersion = new Version(major), IsOptional = true };
            }
            else
            {
                yield return new RequiredDll { FileName = "ese.dll", ExchangeVersion = version, MinRequiredVersion = new Version(15, 0) };
                yield return new RequiredDll { FileName = "Microsoft.Exchange.Data.Common.dll", ExchangeVersion = version, MinRequiredVersion = new Version(15, 0), IsOptional = true };
            }
        }

        private static string GetFolderName(EdbFileVersion version)
        {
            if (version == EdbFileVersion.Ex2007)
            {
                return "Exchange2007";
            }

            if (version == EdbFileVersion.Ex2010)
            {
                return "Exchange2010";
            }

            if (version == EdbFileVersion.Ex2013)
            {
                return "Exchange2013";
            }

            if (version == EdbFileVersion.Ex2016)
            {
                return "Exchange2016";
            }

            if (version == EdbFileVersion.Ex2019)
            {
                return "Exchange2019";
            }

            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "No single Exchange version: {0}", version));
        }

        private static string GetInstallFolderName(EdbFileVersion version)
        {
            if (version == EdbFileVersion.Ex2007)
            {
                return "V8";
            }

            return version == EdbFileVersion.Ex2010 ? "V14" : "V15";
        }

        private static Version ReadFileVersion(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
