/*
 * Decides whether two RemountDatabases values describe the same set of Exchange and SQL databases
 * by walking their nested collections. Equals compares the Exchange server first and the SQL
 * instances second, and each level goes down one more step into its children. Every level begins
 * with CompareNullValues, which settles the result early when either side is null. Collections are
 * compared by count and then matched item by item on an ordinal name, so the order of items does
 * not matter. Paths, online flags and file lists are then checked on each matched pair.
 */
using System.Linq;
using Replay.Common.Contracts.Rollback;
namespace Replay.Core.Implementation.Rollback {
    #region [ Using Directives ... ]
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///     Provides comparison for two objects of type <see cref="RemountDatabases" /> for chechink whether two <see cref="RemountDatabases" />
    ///     objects have same values of <see cref="RemountDatabases" />.
    /// </summary>
    public class RemountDatabasesEqualityComparer :
        IEqualityComparer<RemountDatabases>
    {
        /// <summary>
        ///     Provides comparison for two objects of type <see cref="RemountDatabases" /> for checking whether two <see cref="RemountDatabases" />
        ///     objects have same values.
        /// </summary>
        /// <param name="x">First object of type <see cref="RemountDatabases" />.</param>
        /// <param name="y">Second object of type <see cref="RemountDatabases" />.</param>
        /// <returns>true if two objects of type <see cref="RemountDatabases" /> have same values.</returns>
        public bool Equals(RemountDatabases x, RemountDatabases y)
        {
            // A non-null result means at least one argument is null and the answer is already
            // known. A null result means both are present and the contents must be compared.
            var firstNullCompare = CompareNullValues(x, y);

            if (firstNullCompare == null)
            {
                // The Exchange side is compared first; the && on the next line skips the SQL
                // comparison when Exchange already differs.
                var sameExchange = CompareExchange(x.ExchangeServer, y.ExchangeServer);

                return sameExchange && CompareSql(x.SqlInstances, y.SqlInstances);
            }

            // Here GetValueOrDefault only unwraps the known result: true when both are null, false
            // when only one is.
            return firstNullCompare.GetValueOrDefault();
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <param name="obj">The <see cref="RemountDatabases"/> for which a hash code is to be returned.</param>
        public int GetHashCode(RemountDatabases obj)
        {
            // Uses the object's own hash when it is present, and falls back to this comparer
            // instance's hash for a null argument.
            return obj?.GetHashCode() ?? base.GetHashCode();
        }

        /// <summary>
        /// SQL instances are matched by InstanceName, and each pair of matched instances must then
        /// have equal database collections.
        /// </summary>
        private static bool CompareSql(SqlInstancesCollection firstValue, SqlInstancesCollection secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            // Checking the counts first means the name lookup below only has to confirm that each
            // first-side instance has a partner on the second side.
            if (firstValue.Count != secondValue?.Count)

            {
                return false;
            }

            foreach (var firstInstance in firstValue)
            {
                // Names are compared ordinally, so the match is case-sensitive: "SQL01" does not
                // match "sql01".
                var secondInstance = secondValue?.FirstOrDefault(x => string.CompareOrdinal(x.InstanceName, firstInstance.InstanceName) == 0);

                if (secondInstance == null)
                {
                    return false;
                }

                if (!CompareSqlDatabases(firstInstance.Databases, secondInstance.Databases))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Databases are matched by Name, and each matched pair must have the same files and the
        /// same IsOnline flag.
        /// </summary>
        private static bool CompareSqlDatabases(SqlDatabasesCollection firstValue, SqlDatabasesCollection secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            if (firstValue.Count != secondValue?.Count)
            {
                return false;
            }

            foreach (var firstDatabase in firstValue)
            {
                var secondDatabase = secondValue?.FirstOrDefault(x => string.CompareOrdinal(x.Name, firstDatabase.Name) == 0);

                if (secondDatabase == null)
                {
                    return false;
                }

                // Both file lists are sorted by their default ordering before being compared, so
                // the order of files does not matter. For example, {b, a} and {a, b} both become
                // a, b and compare as equal.
                var firstFiles = firstDatabase.Files.OrderBy(x => x);
                var secondFiles = secondDatabase.Files.OrderBy(x => x);

                if (!firstFiles.SequenceEqual(secondFiles) || firstDatabase.IsOnline != secondDatabase.IsOnline)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The versions must match before any stores are looked at. After that, the 2007 storage
        /// groups and the 2010 mail stores are both compared whatever the version is, and a
        /// collection that is null on both sides counts as equal.
        /// </summary>
        private static bool CompareExchange(ExchangeServer firstValue , ExchangeServer secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            if (firstValue.ExchangeServerVersion != secondValue.ExchangeServerVersion)
            {
                return false;
            }

            return CompareExchange2007StorageGroups(firstValue.StorageGroups, secondValue.StorageGroups) && CompareExchange2010MailStores(firstValue.MailStores, secondValue.MailStores);
        }
        /// <summary>
        /// Storage groups are matched by Name and must agree ordinally on LogFilePath and
        /// SystemPath. Their nested mail stores must also be equal.
        /// </summary>
        private static bool CompareExchange2007StorageGroups(Exchange2007StorageGroupsCollection firstValue, Exchange2007StorageGroupsCollection secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            if (firstValue.Count != secondValue.Count)
            {
                return false;
            }

            foreach (var firstStorageGroup in firstValue)
            {
                var secondStorageGroup = secondValue.FirstOrDefault(x => string.CompareOrdinal(x.Name, firstStorageGroup.Name) == 0);

                if (secondStorageGroup == null)
                {
                    return false;
                }

                // Both path checks happen before the nested mail stores are compared, so a path
                // mismatch returns false without walking the stores.
                if (string.CompareOrdinal(firstStorageGroup.LogFilePath, secondStorageGroup.LogFilePath) != 0 || string.CompareOrdinal(firstStorageGroup.SystemPath, secondStorageGroup.SystemPath) != 0)
                {
                    return false;
                }

                if (!CompareExchange2007MailStores(firstStorageGroup.MailStores, secondStorageGroup.MailStores))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mail stores inside a 2007 storage group are matched by Name, and only
        /// ExchangeDatabasePath is compared on each matched pair.
        /// </summary>
        private static bool CompareExchange2007MailStores(Exchange2007MailStoresCollection firstValue, Exchange2007MailStoresCollection secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            if (firstValue.Count != secondValue.Count)
            {
                return false;
            }

            foreach (var firstMailStore in firstValue)
            {
                var secondMailStore = secondValue.FirstOrDefault(x => string.CompareOrdinal(x.Name, firstMailStore.Name) == 0);

                if (secondMailStore == null)
                {
                    return false;
                }

                if (string.CompareOrdinal(firstMailStore.ExchangeDatabasePath, secondMailStore.ExchangeDatabasePath) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For 2010 mail stores, each matched pair must agree on three paths: the database path,
        /// the log file path and the system path.
        /// </summary>
        private static bool CompareExchange2010MailStores(Exchange2010MailStoresCollection firstValue, Exchange2010MailStoresCollection secondValue)
        {
            var firstNullCompare = CompareNullValues(firstValue, secondValue);

            if (firstNullCompare != null)
            {
                return firstNullCompare.GetValueOrDefault();
            }

            if (firstValue.Count != secondValue.Count)
            {
                return false;
            }

            foreach (var firstMailStore in firstValue)
            {
                var secondMailStore = secondValue.FirstOrDefault(x => string.CompareOrdinal(x.Name, firstMailStore.Name) == 0);

                if (secondMailStore == null)
                {
                    return false;
                }

                if (string.CompareOrdinal(firstMailStore.ExchangeDatabasePath, secondMailStore.ExchangeDatabasePath) != 0 || string.CompareOrdinal(firstMailStore.LogFilePath, secondMailStore.LogFilePath) != 0 || string.CompareOrdinal(firstMailStore.SystemPath, secondMailStore.SystemPath) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a three-state result. True means both values are null, false means exactly one
        /// is null, and null means neither is null so the caller has to compare the contents.
        /// </summary>
        private static bool? CompareNullValues(object firstValue, object secondValue)
        {
            if (firstValue == null && secondValue == null)
            {
                return true;
            }

            if (firstValue == null || secondValue == null)
            {
                return false;
            }

            return null;
        }
    }
}
