/*
 * Maps each BackgroundJobKind value to the BackgroundJobKindFlags value with the same name. The
 * map is built once in the static constructor, and GetKindsFromFlags uses it to turn a flags value
 * back into the kinds it contains. Names that exist in only one of the two enums are left out of
 * the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
	public static class BackgroundJobKindHelper
	{
		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline",
			Justification = "It's ok")]
		static BackgroundJobKindHelper()
		{
			IEnumerable<String> statusFlagNames = Enum.GetNames(typeof(BackgroundJobKind))
				.Intersect(Enum.GetNames(typeof(BackgroundJobKindFlags)));

			_kindToKindFlags = statusFlagNames
				.ToDictionary(
					i => (BackgroundJobKind) Enum.Parse(typeof(BackgroundJobKind), i),
					i => (BackgroundJobKindFlags) Enum.Parse(typeof(BackgroundJobKindFlags), i));
		}

		public static IEnumerable<BackgroundJobKind> GetKindsFromFlags(BackgroundJobKindFlags kindFlags)
		{
			// Each kind whose mapped flag is fully set in kindFlags is returned, and the result is
			// evaluated lazily on each enumeration.
			return _kindToKindFlags
				.Where(i => kindFlags.HasFlag(i.Value))
				.Select(i => i.Key);
		}

		private static readonly Dictionary<BackgroundJobKind, BackgroundJobKindFlags> _kindToKindFlags;
	}
}
