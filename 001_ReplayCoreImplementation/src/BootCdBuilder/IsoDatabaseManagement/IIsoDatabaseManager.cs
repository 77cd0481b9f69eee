/*
 * Keeps a list of built ISO images: adding an ISO file, its log file and a Windows PE type yields
 * a Guid, which DeleteIsoEntry later takes to remove that entry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BootCdBuilder;

namespace Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement
{
	public interface IIsoDatabaseManager
	{
		Guid AddNewIsoEntry(string isoFile, string logFile, WindowsPeType windowsPeType);
		void DeleteIsoEntry(Guid id);
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification="This is impossible. Sorry.")]
		IsoEntriesCollection GetAllIsoEntries();
	}
}
