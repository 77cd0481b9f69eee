/*
 * Supplies the boot CD builder with the file and directory paths it works with, on top of the base
 * provider's paths. Most groups come as a pair: a source directory and a matching destination
 * directory. Extra properties name single files and tool locations.
 */
namespace Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement
{
	public interface IWorkingPathsProvider : IWorkingPathsProviderBase
	{
		string IsoDirectory {get;}
		string ObnoriaImagePath {get;}

		/// <summary>
		/// Besides its directory pair, this group names one file path, StartnetCmdFilePath.
		/// </summary>
		string PeMiscFilesDirectory { get; }
		string PeMiscFilesDestinationDirectory {get;}
		string StartnetCmdFilePath{get;}

		string AADriversDirectory { get; }
		string AADriversDestinationDirectory { get; }

		string SystemDirectory { get; }
		string SystemDestinationDirectory { get; }

		string RegistrySettingsDirectory {get;}
		string RegistrySettingsFilePath { get; }

		string RuntimesDirectory {get;}

		string RrcDirectory {get;}
		string RrcDestinationDirectory {get;}

		/// <summary>
		/// This group adds an executable path and an ini file path to its directory pair.
		/// </summary>
		string UltraVncDirectory { get; }
		string UltraVncDestinationDirectory { get; }
		string UltraVncExecutablePath {get;}
		string UltraVncIniFilePath { get; }

		string OscdimgToolPath { get; }
		string PeimgToolPath { get; }
		string ImagexToolPath { get; }
		string BootSectorDataPath { get; }

		/// <summary>
		/// Boot source and destination paths, plus the destination OBNORIA.
		/// </summary>
		string BootPath {get;}
		string BootDestinationPath {get;}
		string DestinationObnoria {get;}

		string FarManagerDirectory { get; }
		string FarManagerDestinationDirectory { get; }

		string ChromiumDirectory { get; }
		string ChromiumDestinationDirectory { get; }

		string PuttyDirectory { get; }
		string PuttyDestinationDirectory { get; }

		string DriversDirectory { get; }
		string DriversDestinationDirectory { get; }

		string StartupMenuDirectory { get; }
		string StartupMenuDestinationDirectory { get; }
	}
}
