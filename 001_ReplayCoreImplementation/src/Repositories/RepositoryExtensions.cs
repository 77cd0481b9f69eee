/*
 * Extension helpers over repositories: they list the files under a repository's directory tree,
 * raise repository-full warnings by free-space band, and enumerate each configured data and
 * metadata directory with credentials for network repositories. The free-space check reads stored
 * events through a service resolved from the container, so a warning is not repeated too often.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Events;

namespace Replay.Core.Implementation.Repositories
{
    public static class RepositoryExtensions
    {
        /// <summary>
        /// Free-space bands in percent: (5, 20] warns at most once per 14 days, (2, 5] at most once
        /// per day, and 2 or below on every call; above 20 nothing is raised.
        /// </summary>
        private const int ThresholdForFirstAlert = 20;
        private const int FirstAlertTimeSpanDays = 14;

        private const int ThresholdForSecondAlert = 5;
        private const int SecondAlertTimeSpanDays = 1;

        private const int ThresholdForEveryOperation = 2;

        /// <summary>
        /// Gets all the files residing in the repository.
        /// </summary>
        /// <returns>
        /// Collection of <see cref="IFile"/>
        /// </returns>
        public static IEnumerable<IFile> AllFiles(this IDvmRepository repository)
        {
            var directories = repository.FileSystem.GetRootDirectory().Subdirectories.ToList();
            // Breadth-first walk: the list grows while it is scanned by index and the bound is
            // re-read on each pass, so subdirectories at any depth are visited. Files lying
            // directly in the root are not part of the result.
            for (var index = 0; index < directories.Count(); index++)
            {
                directories.AddRange(directories[index].Subdirectories);
            }

            // The directory list is built eagerly, but files are gathered only when the result is
            // enumerated.
            return directories.SelectMany(directory => directory.Files);
        }

        public static void ValidateFreeSpace(this IRepository repository, IEventGenerator generator)
        {
            double freeSpacePercentage = repository.PercentFreeSpace;

            // Example: 15% free falls in the first band and, with no warning stored in the last 14
            // days, raises an event reporting 85% used.
            if (freeSpacePercentage <= ThresholdForFirstAlert && freeSpacePercentage > ThresholdForSecondAlert)
            {
                if (!IsRepositoryFullWarningEventGeneratedWithinLast(FirstAlertTimeSpanDays))
                {
                    generator.GenerateEvent<RepositoryFullWarningEvent, RepositoryFreeSpaceEventDetailsInfo>(
                        new RepositoryFreeSpaceEventDetailsInfo(repository.Id, repository.Name, 100 - freeSpacePercentage));
                }
            }
            else if (freeSpacePercentage <= ThresholdForSecondAlert && freeSpacePercentage > ThresholdForEveryOperation)
            {
                if (!IsRepositoryFullWarningEventGeneratedWithinLast(SecondAlertTimeSpanDays))
                {
                    generator.GenerateEvent<RepositoryFullWarningEvent, RepositoryFreeSpaceEventDetailsInfo>(
                        new RepositoryFreeSpaceEventDetailsInfo(repository.Id, repository.Name, 100 - freeSpacePercentage));
                }
            }
            else if (freeSpacePercentage <= ThresholdForEveryOperation)
            {
                // At 2% free or less the event is raised without consulting event history.
                generator.GenerateEvent<RepositoryFullWarningEvent, RepositoryFreeSpaceEventDetailsInfo>(
                    new RepositoryFreeSpaceEventDetailsInfo(repository.Id, repository.Name, 100 - freeSpacePercentage));
            }
		}

        internal static IEnumerable<RepositoryDirectoryInfo> GetRepositoryDataPaths(this IDvmRepository repository)
        {
            foreach (var file in repository.Configuration.FileConfigurations)
            {
                // Null entries in the configuration list are skipped.
                if (file != null)
                {
                    var metadataPath = file.Specification.MetadataPath;
                    var dataPath = file.Specification.DataPath;
                    var dataPathResult = new RepositoryDirectoryInfo(repository.Id)
                    {
                        Path = dataPath,
                        IsNetworkPath = repository.IsNetworkRepository
                    };
                    // Credentials are set only for network repositories; local entries leave them
                    // unset.
                    if (repository.IsNetworkRepository)
                    {
                        dataPathResult.NetworkUserName = file.Specification.NetworkUserName;
                        dataPathResult.NetworkPassword = file.Specification.NetworkPassword;
                    }

                    yield return dataPathResult;

                    // The data path is yielded first; a distinct metadata path follows as a clone
                    // with only Path replaced, so a directory shared by both is yielded once.
                    if (dataPath != metadataPath)
                    {
                        var metadataPathResult = (RepositoryDirectoryInfo)dataPathResult.Clone();
                        metadataPathResult.Path = metadataPath;
                        yield return metadataPathResult;
                    }
                }
            }
        }

        private static bool IsRepositoryFullWarningEventGeneratedWithinLast(int days)
        {
            var eventsStorage = Container.Current.Resolve<IEventsStorageService>();
            // The window starts at local now minus the given days, converted to UTC to match
            // UtcTimestamp; an event exactly at the boundary does not count.
            var fromTime = DateTime.Now.AddDays(-days).ToUniversalTime();
            var eventFullName = typeof(RepositoryFullWarningEvent).FullName;

            // The filter matches on time and event type only, so a warning recorded for any
            // repository throttles this one; fetching at most one row is enough to tell whether
            // any exist.
            return eventsStorage.SelectRange(_ => _.UtcTimestamp > fromTime && _.EventTypeName.Equals(eventFullName), 0, 1).Any();
        }
    }
}
