/*
 * Turns the parsed sections of one .inf file into a description that lists, per platform, the
 * files the package needs. The constructor indexes the sections by name without case, keeping the
 * first of any duplicates, and fixes the .inf's directory as the base of every file path.
 * BuildDriverPackageDescription walks each manufacturer entry to its platform's models sections,
 * each model to its install section, and each CopyFiles list to files that Locate places through
 * the source-disk sections. Every platform's list begins with its catalog file. A missing required
 * section or entry throws BrokenInfStructureException, and values taken from entries pass through
 * Resolve before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    /// <summary>
    /// Builds the description of a driver package from the sections of its .inf file: the class and date/version of
    /// [Version], the manufacturer and its models sections of [Manufacturer] (their NTx86/NTamd64/NTia64 decorations give
    /// the platforms; an undecorated one is x86), the install sections of the models, their CopyFiles lists, and where
    /// each file lies by [SourceDisksFiles] and [SourceDisksNames] (the platform's decorated ones first). %name% tokens
    /// are resolved by the [Strings] sections.
    /// </summary>
    public class DriverPackageDescriptionBuilder : IDriverPackageDescriptionBuilder
    {
        /// <summary>
        /// Only these three names are known; a decoration giving any other architecture, or none,
        /// is skipped at the platform lookup below.
        /// </summary>
        private static readonly KeyValuePair<string, PeFilePlatform>[] Architectures =
        {
            new KeyValuePair<string, PeFilePlatform>("x86", PeFilePlatform.I386),
            new KeyValuePair<string, PeFilePlatform>("amd64", PeFilePlatform.Amd64),
            new KeyValuePair<string, PeFilePlatform>("ia64", PeFilePlatform.IA64),
        };

        /// <summary>
        /// Filled by the constructor; a later section repeating an earlier name, compared without
        /// case, is ignored.
        /// </summary>
        private readonly Dictionary<string, RawInfSection> _sections = new Dictionary<string, RawInfSection>(StringComparer.OrdinalIgnoreCase);

        private readonly string _infFilePath;

        private readonly string _infDirectory;

        public DriverPackageDescriptionBuilder(IList<RawInfSection> sections, string infFilePath)
        {
            foreach (var section in sections)
            {
                if (!_sections.ContainsKey(section.Name))
                {
                    _sections.Add(section.Name, section);
                }
            }

            _infFilePath = infFilePath;
            // The full path is taken first, so a relative .inf path, resolved against the current
            // directory, still yields a directory.
            _infDirectory = Path.GetDirectoryName(Path.GetFullPath(infFilePath));
        }

        public IInfDriverPackageDescription BuildDriverPackageDescription()
        {
            var version = Required("Version");
            // Class may be a %token%, so it is resolved before the emptiness check.
            var deviceClass = Resolve(Value(version, "Class", 0));
            if (string.IsNullOrEmpty(deviceClass))
            {
                throw Broken("the [Version] section names no device Class");
            }

            var manufacturer = Required("Manufacturer");
            if (manufacturer.Entries.Count == 0)
            {
                throw Broken("the [Manufacturer] section names no manufacturer");
            }

            var files = new Dictionary<PeFilePlatform, List<DriverFileDescription>>();
            string deviceName = null;
            foreach (var entry in manufacturer.Entries)
            {
                var modelsName = Resolve(entry.GetValue(0));
                if (string.IsNullOrEmpty(modelsName))
                {
                    throw Broken(string.Format(CultureInfo.InvariantCulture, "the manufacturer entry of line {0} names no models section", entry.LineNumber));
                }

                // Values after the first are target decorations. "%M%=Models,NTamd64,NTx86.6.1"
                // gives [Models.NTamd64] as amd64 and [Models.NTx86.6.1] as x86; "%M%=Models"
                // alone gives [Models] as x86.
                var decorations = entry.Values.Skip(1).Where(x => !string.IsNullOrEmpty(x)).ToList();
                var targets = decorations.Count == 0
                    ? new[] { new KeyValuePair<string, string>(modelsName, "x86") }
                    : decorations.Select(x => new KeyValuePair<string, string>(modelsName + "." + x, ArchitectureOf(x))).ToArray();

                foreach (var target in targets)
                {
                    // For an unknown architecture, or a null one from ArchitectureOf,
                    // FirstOrDefault returns the default pair with a null key, so that target is
                    // skipped.
                    var platform = Architectures.FirstOrDefault(x => x.Key.Equals(target.Value, StringComparison.OrdinalIgnoreCase));
                    if (platform.Key == null)
                    {
                        continue;
                    }

                    var models = Required(target.Key);
                    List<DriverFileDescription> platformFiles;
                    // The first target of a platform creates that platform's list and puts the
                    // catalog in it before any install file; later targets of the same platform
                    // add to the same list.
                    if (!files.TryGetValue(platform.Value, out platformFiles))
                    {
                        platformFiles = new List<DriverFileDescription>();
                        files.Add(platform.Value, platformFiles);
                        AddCatalog(version, platform.Key, platformFiles);
                    }

                    foreach (var model in models.Entries)
                    {
                        // The device name is the first model's description (its key, or its first
                        // value when the entry has no key), and it keeps that value across later
                        // models and platforms.
                        deviceName = deviceName ?? Resolve(model.Key ?? model.GetValue(0));
                        // The model's first value names its install section.
                        AddInstallFiles(Resolve(model.GetValue(0)), platform.Key, platformFiles);
                    }
                }
            }

            // DriverVer carries the date as its first value and the version as its second.
            var driverVer = version.Entries.FirstOrDefault(x => "DriverVer".Equals(x.Key, StringComparison.OrdinalIgnoreCase));
            return new InfDriverPackageDescription(_infFilePath, files)
            {
                DeviceClass = deviceClass,
                DeviceName = deviceName,
                DeviceDate = driverVer == null ? null : Resolve(driverVer.GetValue(0)),
                DeviceVersion = driverVer == null ? null : Resolve(driverVer.GetValue(1)),
                DeviceManufacturer = Resolve(manufacturer.Entries[0].Key) ?? Resolve(Value(version, "Provider", 0)),
            };
        }

        /// <summary>
        /// "NT" gives x86, "NTamd64.6.0" gives "amd64" and "NTia64" gives "ia64"; a decoration that
        /// does not start with NT gives null.
        /// </summary>
        private static string ArchitectureOf(string decoration)
        {
            // NT[architecture][.major[.minor[...]]]: an NT decoration without an architecture is x86's.
            var head = decoration.Split('.')[0];
            if (!head.StartsWith("NT", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return head.Length == 2 ? "x86" : head.Substring(2);
        }

        private void AddCatalog(RawInfSection version, string architecture, List<DriverFileDescription> files)
        {
            // The most specific key wins: CatalogFile.NTamd64, then CatalogFile.NT, then
            // CatalogFile; a package with none of them gets no catalog.
            var catalog = Resolve(Value(version, "CatalogFile.NT" + architecture, 0) ?? Value(version, "CatalogFile.NT", 0) ?? Value(version, "CatalogFile", 0));
            if (!string.IsNullOrEmpty(catalog))
            {
                AddFile(files, Path.Combine(_infDirectory, catalog));
            }
        }

        private void AddInstallFiles(string installName, string architecture, List<DriverFileDescription> files)
        {
            if (string.IsNullOrEmpty(installName))
            {
                return;
            }

            // Looked up from most to least decorated, [Inst.NTamd64], then [Inst.NT], then [Inst];
            // when none exists, the package counts as broken.
            var install = Find(installName + ".NT" + architecture) ?? Find(installName + ".NT") ?? Find(installName);
            if (install == null)
            {
                throw Broken(string.Format(CultureInfo.InvariantCulture, "the install section [{0}] is missing", installName));
            }

            // A CopyFiles value that starts with "@" names one file directly; any other value
            // names a file-list section whose entries are the files.
            foreach (var copyFiles in install.Entries.Where(x => "CopyFiles".Equals(x.Key, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var item in copyFiles.Values.Select(Resolve).Where(x => !string.IsNullOrEmpty(x)))
                {
                    if (item.StartsWith("@", StringComparison.Ordinal))
                    {
                        AddFile(files, Locate(item.Substring(1), architecture));
                        continue;
                    }

                    var list = Find(item);
                    if (list == null)
                    {
                        throw Broken(string.Format(CultureInfo.InvariantCulture, "the file list section [{0}] is missing", item));
                    }

                    foreach (var fileEntry in list.Entries)
                    {
                        // An entry with a key is taken by its key as the file name. A keyless
                        // entry "new.sys,old.sys" names the destination first and the source
                        // second, and the source old.sys is the file looked up; without a second
                        // value the destination is used.
                        var destination = Resolve(fileEntry.Key ?? fileEntry.GetValue(0));
                        var source = fileEntry.Key == null ? Resolve(fileEntry.GetValue(1)) : null;
                        var name = string.IsNullOrEmpty(source) ? destination : source;
                        if (!string.IsNullOrEmpty(name))
                        {
                            AddFile(files, Locate(name, architecture));
                        }
                    }
                }
            }
        }

        private string Locate(string fileName, string architecture)
        {
            // The platform's [SourceDisksFiles.amd64] is searched before [SourceDisksFiles]; a
            // package with neither section expects every file next to the .inf.
            var sourceFiles = new[] { Find("SourceDisksFiles." + architecture), Find("SourceDisksFiles") }.Where(x => x != null).ToList();
            if (sourceFiles.Count == 0)
            {
                return Path.Combine(_infDirectory, fileName);
            }

            // The file name is matched against the entry keys without case; the entry's first
            // value is the disk id and its second the subfolder on that disk.
            var entry = sourceFiles.SelectMany(x => x.Entries).FirstOrDefault(x => fileName.Equals(Resolve(x.Key), StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                throw Broken(string.Format(CultureInfo.InvariantCulture, "the file '{0}' is not listed in [SourceDisksFiles]", fileName));
            }

            var diskId = Resolve(entry.GetValue(0));
            // The disk entry's fourth value is its path: with "1 = %D%,,,\x64" and "a.sys =
            // 1,drv", the file resolves to <inf directory>/x64/drv/a.sys.
            var disk = new[] { Find("SourceDisksNames." + architecture), Find("SourceDisksNames") }
                .Where(x => x != null)
                .SelectMany(x => x.Entries)
                .FirstOrDefault(x => string.Equals(Resolve(x.Key), diskId, StringComparison.OrdinalIgnoreCase));
            if (disk == null)
            {
                throw Broken(string.Format(CultureInfo.InvariantCulture, "the disk '{0}' of the file '{1}' is not listed in [SourceDisksNames]", diskId, fileName));
            }

            return Path.Combine(_infDirectory, ToRelative(Resolve(disk.GetValue(3))), ToRelative(Resolve(entry.GetValue(1))), fileName);
        }

        private static string ToRelative(string infPath)
        {
            // Backslashes become the platform's separator and outer separators are trimmed,
            // because Path.Combine drops everything before a rooted part: "\x64" becomes "x64".
            // Null or empty gives an empty string, which Path.Combine skips.
            return string.IsNullOrEmpty(infPath) ? string.Empty : infPath.Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
        }

        private static void AddFile(List<DriverFileDescription> files, string path)
        {
            // A path already in the list, compared without case, is not added again, so a file
            // copied by several models appears once per platform.
            if (!files.Any(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                files.Add(new DriverFileDescription { Path = path });
            }
        }

        private static string Value(RawInfSection section, string key, int index)
        {
            // The first entry whose key matches without case is used; when no entry has the key,
            // the result is null.
            var entry = section.Entries.FirstOrDefault(x => key.Equals(x.Key, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : entry.GetValue(index);
        }

        private RawInfSection Find(string name)
        {
            RawInfSection section;
            // Lookups ignore case through the dictionary's comparer.
            return _sections.TryGetValue(name, out section) ? section : null;
        }

        private RawInfSection Required(string name)
        {
            var section = Find(name);
            if (section == null)
            {
                throw Broken(string.Format(CultureInfo.InvariantCulture, "the section [{0}] is missing", name));
            }

            return section;
        }

        /// <summary>
        /// Replaces %name% tokens by the [Strings] sections' values (%% is a percent sign); an unknown token stays as written.
        /// </summary>
        private string Resolve(string text)
        {
            // Null, or text without a percent sign, comes back unchanged.
            if (text == null || text.IndexOf('%') < 0)
            {
                return text;
            }

            var result = new StringBuilder();
            var position = 0;
            while (position < text.Length)
            {
                // Each pass copies the text up to the next %, then replaces the token up to the
                // closing %. "%Co% Inc" with Co=X gives "X Inc", and "%%" gives "%". An unknown
                // "%Nope%" keeps its percent signs, and a lone % with no partner is copied along
                // with the rest.
                var start = text.IndexOf('%', position);
                var end = start < 0 ? -1 : text.IndexOf('%', start + 1);
                if (end < 0)
                {
                    result.Append(text, position, text.Length - position);
                    break;
                }

                result.Append(text, position, start - position);
                var name = text.Substring(start + 1, end - start - 1);
                result.Append(name.Length == 0 ? "%" : (LookUpString(name) ?? text.Substring(start, end - start + 1)));
                position = end + 1;
            }

            return result.ToString();
        }

        private string LookUpString(string name)
        {
            // The plain [Strings] section sorts before longer names such as [Strings.xxxx], so its
            // value wins; the first section holding the key decides.
            var stringSections = _sections.Values
                .Where(x => x.Name.Equals("Strings", StringComparison.OrdinalIgnoreCase) || x.Name.StartsWith("Strings.", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Name.Length);
            return stringSections.Select(x => Value(x, name, 0)).FirstOrDefault(x => x != null);
        }

        private BrokenInfStructureException Broken(string reason)
        {
            // Each reason is joined with the .inf path into one message.
            return new BrokenInfStructureException(string.Format(CultureInfo.InvariantCulture, "The driver package '{0}' is not complete: {1}", _infFilePath, reason));
        }
    }
}
