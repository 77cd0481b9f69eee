/*
 * Adds an extension method that decides whether one SQL Server version is compatible with another.
 * It uses two tables: one ranks versions by an ordering code, and the other names the oldest
 * version each version accepts. A version is compatible when its rank lies between the target's
 * oldest accepted version and the target itself.
 */
namespace Replay.Core.Implementation.Sql
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Metadata.Sql;

    public static class SqlVersionManager
    {
        /// <summary>
        /// Example: SQL2012 against SQL2016 gives 100 &lt;= 110 &lt;= 130, so it is true. SQL2005
        /// against SQL2016 gives 90 &lt; 100, so it is false. SQL2017 against SQL2016 gives 140
        /// &gt; 130, so it is false. A newer version is never compatible with an older one.
        /// </summary>
        public static bool IsCompatibleWith(this SqlServerVersion versionToCheck, SqlServerVersion version)
        {
            // if version info set to "not installed" - no compatibility
            if (versionToCheck == SqlServerVersion.NotInstalled || version == SqlServerVersion.NotInstalled)
            {
                return false;
            }

            // A version that is in neither table and is not NotInstalled makes these dictionary
            // lookups throw KeyNotFoundException.
            var compatibilityWithVersionCurrentlyChecked = SqlCompatibility[version];
            var checkedVersionCode = SqlVersionMap[version];
            var installedVersionCode = SqlVersionMap[versionToCheck];
            var checkedCompatibilityVersionCode = SqlVersionMap[compatibilityWithVersionCurrentlyChecked];
            return checkedCompatibilityVersionCode <= installedVersionCode && !(installedVersionCode > checkedVersionCode);
        }
        /// <summary>
        /// Only the relative order of these codes matters, because they are used in comparisons
        /// only.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1025:CodeMustNotContainMultipleWhitespaceInARow", Justification = "It's ok")]
        private static readonly IDictionary<SqlServerVersion, int> SqlVersionMap = new Dictionary<SqlServerVersion, int>
        {
            { SqlServerVersion.SQL2005,  90 },
            { SqlServerVersion.SQL2008,  100 },
            { SqlServerVersion.SQL2008R2,  105 },
            { SqlServerVersion.SQL2012,  110 },
            { SqlServerVersion.SQL2014,  120 },
            { SqlServerVersion.SQL2016,  130 },
            { SqlServerVersion.SQL2017,  140 }
        };

        /// <summary>
        /// Maps each version to the oldest version it accepts; each value must also be a key of the
        /// ranking table.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1025:CodeMustNotContainMultipleWhitespaceInARow", Justification = "It's ok")]
        private static readonly IDictionary<SqlServerVersion, SqlServerVersion> SqlCompatibility = new Dictionary<SqlServerVersion, SqlServerVersion>
        {
            { SqlServerVersion.SQL2005,  SqlServerVersion.SQL2005 },
            { SqlServerVersion.SQL2008,  SqlServerVersion.SQL2005 },
            { SqlServerVersion.SQL2008R2,  SqlServerVersion.SQL2005 },
            { SqlServerVersion.SQL2012,  SqlServerVersion.SQL2005 },
            { SqlServerVersion.SQL2014,  SqlServerVersion.SQL2008 },
            { SqlServerVersion.SQL2016,  SqlServerVersion.SQL2008 },
            { SqlServerVersion.SQL2017,  SqlServerVersion.SQL2008 }
        };
    }
}
