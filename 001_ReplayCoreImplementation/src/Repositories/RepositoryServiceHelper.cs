/*
 * Picks a repository display name that does not clash, ignoring case, with the display names of
 * repositories being created by active create-repository jobs, both regular and phantom. On a
 * clash it appends a space-separated number or increments an existing one, and repeats until the
 * name is free.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using RepositoryBasicConfiguration = Replay.Core.Contracts.O3E.O3ERepositoryBasicConfiguration;
using PhantomRepositoryBasicConfiguration = Replay.Core.Contracts.O3E.Phantom.O3ERepositoryBasicConfiguration;

namespace Replay.Core.Implementation.Repositories
{
    public static class RepositoryServiceHelper
    {
        private const char RepositoryNameAndNumberSeparator = ' ';

        public static string GetAppropriateRepositoryName(IBackgroundJobsProvider backgroundJobsProvider, string repositoryName)
        {
            // A null provider, or a null or empty name, returns the input unchanged.
            if (backgroundJobsProvider != null && !string.IsNullOrEmpty(repositoryName))
            {
                var regularJobNames = backgroundJobsProvider.ActiveJobs
                    .Where(job => job is ICreateRepositoryJob)
                    .Select(job => ((RepositoryBasicConfiguration)((CreateRepositoryJobRequest)job.Request).RepositoryConfiguration).DisplayName);

                var phantomJobNames = backgroundJobsProvider.ActiveJobs
                    .Where(job => job is IO3EPhantomCreateRepositoryJob)
                    .Select(job => ((PhantomRepositoryBasicConfiguration)((O3EPhantomCreateRepositoryJobRequest)job.Request).RepositoryConfiguration).DisplayName);

                string[] names = regularJobNames.Concat(phantomJobNames).ToArray();

                // Example: if "Repo" and "Repo 1" are taken, "Repo" has one component and becomes
                // "Repo 1", which still clashes, so it splits into ["Repo","1"] and becomes "Repo
                // 2". RemoveEmptyEntries makes "Repo  5" give "Repo 6".
                while (names.Any(name => name.Equals(repositoryName, StringComparison.OrdinalIgnoreCase)))
                {
                    string[] nameComponents = repositoryName.Split(new[] { RepositoryNameAndNumberSeparator }, StringSplitOptions.RemoveEmptyEntries);
                    int nameNumber;

                    if (nameComponents.Length == 2 && int.TryParse(nameComponents[1], out nameNumber))
                    {
                        repositoryName = nameComponents[0] + RepositoryNameAndNumberSeparator + ++nameNumber;
                    }
                    else
                    {
                        // Names that already contain a space, such as "My Repo", have two
                        // components but the second is not a number, so they become "My Repo 1",
                        // then "My Repo 1 1" on a further clash.
                        repositoryName = repositoryName + RepositoryNameAndNumberSeparator + 1;
                    }
                }
            }

            return repositoryName;
        }
    }
}
