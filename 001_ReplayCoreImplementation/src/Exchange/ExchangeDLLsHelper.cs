using System;
using System.Collections.Generic;
using System.IO;
using MailboxRestore.Contracts.Common;
using MailboxRestore.Implementation.Common;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Exchange
{
	/// <summary>
	/// Helper class for Exchange DLLs.
	/// </summary>
	public static class ExchangeDllsHelper
	{
		/// <summary>
		/// Returns Exchange Dlls relative path for <c>ExchangeServerVersion</c>.
		/// </summary>
		/// <param name="exchangeServerVersion"><c>ExchangeServerVersion</c>.</param>
		/// <returns>Exchange Dlls relative path for <c>ExchangeServerVersion</c> value.</returns>
		/// <exception cref="NotSupportedException">If this Exchange version is not supported.</exception>
		public static string GetExchangeDllsRelativePathForVersion(ExchangeServerVersion exchangeServerVersion)
		{
			// Only 2010 through 2019 have a library folder; Exchange2007 and any other value throw
			// NotSupportedException.
			switch (exchangeServerVersion)
			{
				case ExchangeServerVersion.Exchange2010:
				case ExchangeServerVersion.Exchange2013:
				case ExchangeServerVersion.Exchange2016:
				case ExchangeServerVersion.Exchange2019:
				    // The enum member name itself is the relative folder, e.g. Exchange2016 gives
				    // "Exchange2016", so renaming a member moves the folder.
				    return Enum.GetName(typeof(ExchangeServerVersion), exchangeServerVersion);

				default:
					throw new NotSupportedException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ThisExchangeVersionIsNotSupported, exchangeServerVersion));
			}
		}

		/// <summary>
		/// Returns names and paths for Exchange dlls on Core side.
		/// </summary>
		/// <param name="exchangeServerVersion">Exchange version.</param>
		/// <param name="missingOnly">If parameter is true then only missig dlls will be returned.</param>
		/// <returns>Names and paths for Exchange dlls on Core side.</returns>
		public static Dictionary<string, string> GetExchangeDlls(ExchangeServerVersion exchangeServerVersion, bool missingOnly)
		{
			global::MailboxRestore.Contracts.Common.EdbFileVersion edbFileVersion = exchangeServerVersion;

			var exchangeDllService = new RequiredDllService();
			string dllPathForVersion = exchangeDllService.GetRequiredDllsPath(edbFileVersion);
			// The folder is created up front so it exists as a download target even when every
			// library is missing.
			if (!Directory.Exists(dllPathForVersion))
			{
				Directory.CreateDirectory(dllPathForVersion + "\\\\");
			}

			RequiredDll[] result = exchangeDllService.GetRequiredDlls(edbFileVersion);
			var dictionary = new Dictionary<string, string>();
			foreach (RequiredDll t in result)
			{
				// With missingOnly false, every required library is returned, present or not.
				if (missingOnly && t.IsPresentAndCompatible)
				{
					continue;
				}

				string fullPath = Path.Combine(dllPathForVersion, t.FileName);
				// Keys are file names and values are full local paths; a repeated FileName makes
				// Add throw ArgumentException.
				dictionary.Add(t.FileName, fullPath);
			}

			return dictionary;
		}
	}
}
