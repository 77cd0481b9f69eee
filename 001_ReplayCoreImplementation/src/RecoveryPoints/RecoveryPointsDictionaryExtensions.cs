using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.CloudStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public static class RecoveryPointsDictionaryExtensions
    {
        /// <summary>
        /// Returns a list of volume images that are present both in Service repositories
        /// and in O3E repositories and can be used to cross-validate both repository
        /// types data for equality.
        /// </summary>
        /// <param name="dictionary">The dictionary to use to get the volume images from</param>
        /// <returns>the list of volume epochs/images to use for validation</returns>
        /// <seealso cref="VolumeImageDriverEpochComparer"/>
        public static IEnumerable<IVolumeImage> GetServiceVolumeImagesForRange(this IRecoveryPointsDictionary<IRecoveryPoint> dictionary)
        {
            var volumeImages = dictionary.Values.SelectMany(x => x.VolumeImages).ToList();
            var dvmVolumeImages = volumeImages.Where(x => x.RepositoryInfo.RepositoryType == RepositoryType.Service).ToList();
            var o3eVolumeImages = volumeImages.Where(x => x.RepositoryInfo.RepositoryType == RepositoryType.O3EBridge).ToList();

            // Without images in both repository kinds no pair can match, so an empty sequence is
            // returned.
            if (!dvmVolumeImages.Any() || !o3eVolumeImages.Any())
            {
                return Enumerable.Empty<IVolumeImage>();
            }

            // Enumerable.Intersect yields distinct elements of the first sequence found in the
            // second, so the O3E image is returned, once per agent, driver volume and epoch.
            var intersect = o3eVolumeImages.Intersect(dvmVolumeImages, new VolumeImageDriverEpochComparer());
            // Cast throws InvalidCastException when enumerated if an image does not implement
            // IVolumeImageInternal; the query is lazy, so this happens at the caller.
            return intersect.Cast<IVolumeImageInternal>();
        }

        /// <summary>
        /// Returns a new dictionary based on the 'input' without volumes/RPs that will later come from Service.
        /// </summary>
        /// <returns>a new dictionary without duplicated recovery points.</returns>
        /// <seealso cref="ExcludeServiceRecoveryPoints" />
        public static IRecoveryPointsDictionary<IRecoveryPoint> ToRecoveryPointsDictionary(this IDictionary<string, IRecoveryPoint> points) => new RecoveryPointsDictionary<IRecoveryPoint>(points);

        public static IRecoveryPointsDictionary<ICloudRecoveryPoint> ToRecoveryPointsDictionary(this IDictionary<string, ICloudRecoveryPoint> points) => new RecoveryPointsDictionary<ICloudRecoveryPoint>(points);

        public static IRecoveryPointsDictionary<IRecoveryPoint> ExcludeServiceRecoveryPointsFromDvm(this IRecoveryPointsDictionary<IRecoveryPoint> dictionary) => ExcludeServiceRecoveryPoints(dictionary, fromDvm: true);

        /// <summary>
        /// Returns a new dictionary based on the 'input' without volumes/RPs that will later come from Service.
        /// </summary>
        /// <returns>a new dictionary without duplicated recovery points.</returns>
        /// <seealso cref="ExcludeServiceRecoveryPoints" />
        public static IRecoveryPointsDictionary<IRecoveryPoint> ExcludeServiceRecoveryPointsFromO3E(this IRecoveryPointsDictionary<IRecoveryPoint> dictionary) => ExcludeServiceRecoveryPoints(dictionary, fromDvm: false);

        /// <summary>
        /// Returns a new dictionary based on the 'input' without volumes/RPs that will later come from Service.
        /// </summary>
        /// <param name="dictionary">default dictionary to extract distinct.</param>
        /// <param name="fromDvm">true for DVM vs. O3E extraction preference.</param>
        /// <returns>a new dictionary without duplicated recovery points.</returns>
        /// <seealso cref="ExcludeServiceRecoveryPoints" />
        private static IRecoveryPointsDictionary<IRecoveryPoint> ExcludeServiceRecoveryPoints(IRecoveryPointsDictionary<IRecoveryPoint> dictionary, bool fromDvm)
        {
            var volumeImages = dictionary.Values.SelectMany(x => x.VolumeImages).ToList();
            var dvmVolumeImages = volumeImages.Where(x => x.RepositoryInfo.RepositoryType == RepositoryType.Service).ToList();
            var o3eVolumeImages = volumeImages.Where(x => x.RepositoryInfo.RepositoryType == RepositoryType.O3EBridge).ToList();

            // With either repository kind empty nothing can be duplicated, and the same instance
            // is returned without copying.
            if (!dvmVolumeImages.Any() || !o3eVolumeImages.Any())
            {
                return dictionary;
            }

            // The first sequence's images are kept, so fromDvm true gives O3E images and their
            // points are the ones removed; false removes the Service-side points instead.
            var intersect = fromDvm
                ? o3eVolumeImages.Intersect(dvmVolumeImages, new VolumeImageDriverEpochComparer())
                : dvmVolumeImages.Intersect(o3eVolumeImages, new VolumeImageDriverEpochComparer());

            var intersectAsRPs =
                intersect
                    .Cast<IVolumeImageInternal>()
                    .Select(x => dictionary.First(y => y.Value.Id == x.RecoveryPointId).Value)
                    .Distinct()
                    .Select(x => new KeyValuePair<string, IRecoveryPoint>(x.Id, x))
                    .ToList();

            foreach (var rp in intersectAsRPs.Select(x => x.Value))
            {
                Logger.Debug("Duplicate excluded from Agent's recovery points '{0}'.", rp.DisplayName);
            }

            // Except compares pairs with the default KeyValuePair equality, key and value both,
            // and also drops repeated pairs; the result is always a new dictionary, unlike the
            // early return above.
            return AsRecoveryPointDictionary(
                    dictionary
                        .Except(intersectAsRPs)
                        .ToConcurrentDictionary(
                            keySelector: x => x.Key,
                            valueSelector: x => x.Value));
        }

        /// <summary>
        /// Two images match when agent, driver volume and epoch agree, whatever repository holds
        /// them.
        /// </summary>
        private class VolumeImageDriverEpochComparer : IEqualityComparer<IVolumeImage>
        {
            public bool Equals(IVolumeImage x, IVolumeImage y)
            {
                // Null never equals anything here, not even another null.
                if (x == null || y == null)
                {
                    return false;
                }

                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                return x.AgentId == y.AgentId
                    && x.DriverVolumeId == y.DriverVolumeId
                    && x.EpochNumber == y.EpochNumber;
            }

            /// <summary>
            /// Built from the same three fields as Equals, so matching images hash alike; XOR keeps
            /// it cheap at the cost of more collisions when fields are swapped.
            /// </summary>
            public int GetHashCode(IVolumeImage y) => y.AgentId.GetHashCode() ^ y.DriverVolumeId.GetHashCode() ^ y.EpochNumber.GetHashCode();
        }

        /// <summary>
        /// Read-only view over the given dictionary; the reference is kept, so later changes to the
        /// input show through.
        /// </summary>
        private sealed class RecoveryPointsDictionary<TRecoveryPoint> : IRecoveryPointsDictionary<TRecoveryPoint>
            where TRecoveryPoint : IRecoveryPoint
        {
            private readonly IDictionary<string, TRecoveryPoint> _dictionary;

            public RecoveryPointsDictionary(IDictionary<string, TRecoveryPoint> input)
            {
                _dictionary = input;
            }

            public int Count => _dictionary.Count;

            /// <summary>
            /// Gets the keys.
            /// </summary>
            /// <returns>the recovery points keys.</returns>
            public IEnumerable<string> Keys => _dictionary.Keys;

            /// <summary>
            /// Gets the values.
            /// </summary>
            /// <returns>the dictionary of <c>RecoveryPoint</c> values.</returns>
            public IEnumerable<TRecoveryPoint> Values => _dictionary.Values;

            public TRecoveryPoint this[string key]
            {
                get
                {
                    // The key lookup error is turned into a localized recovery point error, with
                    // the original kept as the inner exception.
                    try
                    {
                        return _dictionary[key];
                    }
                    catch (KeyNotFoundException exception)
                    {
                        var message = SafeFormatter.Format(RecoveryPointsLocalization.Culture, RecoveryPointsLocalization.RecoveryPointNotFound, key);
                        throw new RecoveryPointNotFoundException(message, exception);
                    }
                }
            }

            public IEnumerator<KeyValuePair<string, TRecoveryPoint>> GetEnumerator() => _dictionary.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            #region IReadOnlyDictionary
            public bool ContainsKey(string key) => _dictionary.ContainsKey(key);

            public bool TryGetValue(string key, out TRecoveryPoint value) => _dictionary.TryGetValue(key, out value);
            #endregion
        }

        #region static fields
        /// <summary>
        /// Declared after the nested types but initialized with the class, before any extension
        /// method runs.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private static readonly Func<ConcurrentDictionary<string, IRecoveryPoint>, IRecoveryPointsDictionary<IRecoveryPoint>> AsRecoveryPointDictionary =
            points => new RecoveryPointsDictionary<IRecoveryPoint>(points);
        #endregion static fields
    }
}
