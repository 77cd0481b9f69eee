/*
 * Extracts storage group and device names from the Default or Encrypted path of an
 * O3ERepositoryPath. O3EPath.Split breaks the path into segments: the first is the group and the
 * last is the device. A one-segment path therefore yields the same string for both. SafeDo wraps
 * each lookup with fallback and logging.
 */
using System;
using System.Linq;
using System.Globalization;
using Replay.Logging;
using Replay.Common.O3E.Contracts;

namespace Replay.Core.Implementation.O3E
{
	/// <summary>
	/// Temporary extensions to get properties from path
	/// </summary>
	internal static class O3ERepositoryPathExtensions
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		public static string DefaultStorageGroupName(this O3ERepositoryPath path)
		{
			return SafeDo(
				inputPath => O3EPath.Split(inputPath.Default).First(),
				path);
		}

		public static string DefaultDeviceName(this O3ERepositoryPath path)
		{
			return SafeDo(
				inputPath => O3EPath.Split(inputPath.Default).Last(),
				path);
		}

		public static string EncryptedStorageGroupName(this O3ERepositoryPath path)
		{
			return SafeDo(
				inputPath => O3EPath.Split(inputPath.Encrypted).First(),
				path);
		}

		public static string EncryptedDeviceName(this O3ERepositoryPath path)
		{
			return SafeDo(
				inputPath => O3EPath.Split(inputPath.Encrypted).Last(),
				path);
		}

		/// <summary>
		/// A null input fails inside the lambda and is retried once against a default
		/// O3ERepositoryPath; a failure of that retry propagates. Other failures log both path
		/// strings, then rethrow with the original stack trace.
		/// </summary>
		private static string SafeDo(Func<O3ERepositoryPath, string> getPathComponetFunction, O3ERepositoryPath input)
		{
			try
			{
				return getPathComponetFunction.Invoke(input);
			}
			catch (Exception ex)
			{
				if (input == null)
				{
					_logger.Warn("O3E repository path was empty. The default path will be used.");

					return getPathComponetFunction.Invoke(new O3ERepositoryPath());
				}

				_logger.WarnException(
					ex,
					string.Format(
						CultureInfo.InvariantCulture,
						"While parsing repository path Default/Encrypted: '{0}'/'{1}'",
						input.Default,
						input.Encrypted));

				throw;
			}
		}
	}
}
