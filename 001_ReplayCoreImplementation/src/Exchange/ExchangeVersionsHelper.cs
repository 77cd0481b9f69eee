/*
 * Translates in both directions between an array of ExchangeServerVersion values and an
 * ExchangeServerVersions flags value holding one bit per version from 2007 to 2019. A round trip
 * sorts and deduplicates: [2016, 2010, 2016] becomes flags 2010|2016 and then [2010, 2016].
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;

namespace Replay.Core.Implementation.Exchange
{
	/// <summary>
	/// Exchange version helper class.
	/// </summary>
	public static class ExchangeVersionsHelper
	{
		/// <summary>
		/// Converts <c>ExchangeServerVersion</c> value to an enum value.
		/// </summary>
		/// <param name="versions">Array of <c>ExchangeServerVersions</c> values.</param>
		/// <returns><c>ExchangeServerVersions</c> value.</returns>
		public static ExchangeServerVersions ConvertCommonExchangeServerVersionToFlags(ExchangeServerVersion[] versions)
		{
			// An empty array yields None, versions without a case are skipped, and duplicates set
			// the same bit again.
			var result = ExchangeServerVersions.None;
			foreach (var version in versions)
			{
				switch (version)
				{
					case ExchangeServerVersion.Exchange2007:
						result |= ExchangeServerVersions.Exchange2007;
						break;

					case ExchangeServerVersion.Exchange2010:
						result |= ExchangeServerVersions.Exchange2010;
						break;

					case ExchangeServerVersion.Exchange2013:
						result |= ExchangeServerVersions.Exchange2013;
						break;

					case ExchangeServerVersion.Exchange2016:
						result |= ExchangeServerVersions.Exchange2016;
						break;

					case ExchangeServerVersion.Exchange2019:
						result |= ExchangeServerVersions.Exchange2019;
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// Converts enum value to an array of <c>ExchangeServerVersion</c> values
		/// </summary>
		/// <param name="version"><c>ExchangeServerVersions</c> value.</param>
		/// <returns>Array of <c>ExchangeServerVersions</c> values.</returns>
		public static ExchangeServerVersion[] ConvertFlagsToCommonExchangeServerVersions(ExchangeServerVersions version)
		{
			var availableVersions = new List<ExchangeServerVersion>();
			// Only these five flags are tested, so None yields an empty array. The output is
			// always in ascending version order, whatever order the flags were combined in.
			if (version.HasFlag(ExchangeServerVersions.Exchange2007))
			{
				availableVersions.Add(ExchangeServerVersion.Exchange2007);
			}

			if (version.HasFlag(ExchangeServerVersions.Exchange2010))
			{
				availableVersions.Add(ExchangeServerVersion.Exchange2010);
			}

			if (version.HasFlag(ExchangeServerVersions.Exchange2013))
			{
				availableVersions.Add(ExchangeServerVersion.Exchange2013);
			}

			if (version.HasFlag(ExchangeServerVersions.Exchange2016))
			{
				availableVersions.Add(ExchangeServerVersion.Exchange2016);
			}

			if (version.HasFlag(ExchangeServerVersions.Exchange2019))
			{
				availableVersions.Add(ExchangeServerVersion.Exchange2019);
			}

			return availableVersions.ToArray();
		}
	}
}
