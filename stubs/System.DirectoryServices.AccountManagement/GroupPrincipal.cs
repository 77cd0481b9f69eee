// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    public class GroupPrincipal : Principal
    {
        /// <summary>
        /// The built-in groups of every Windows machine, by name and by SID.
        /// </summary>
        private static readonly string[][] BuiltInGroups =
        {
            new[] { "Administrators", "S-1-5-32-544" },
            new[] { "Users", "S-1-5-32-545" }
        };

        private GroupPrincipal(PrincipalContext context, string name)
        {
            Context = context;
            Name = name;
            SamAccountName = name;
        }

        /// <summary>
        /// Finds a built-in group by its name (alone, or after "BUILTIN\" or the machine's name) or by its SID.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (context == null || identityValue == null)
            {
                throw new ArgumentNullException(context == null ? "context" : "identityValue");
            }

            var name = identityValue;
            var separator = identityValue.IndexOf('\\');
            if (separator >= 0)
            {
                var container = identityValue.Substring(0, separator);
                if (!string.Equals(container, "BUILTIN", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(container, context.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                name = identityValue.Substring(separator + 1);
            }

            foreach (var group in BuiltInGroups)
            {
                if (string.Equals(name, group[0], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(identityValue, group[1], StringComparison.OrdinalIgnoreCase))
                {
                    return new GroupPrincipal(context, group[0]);
                }
            }

            return null;
        }
    }
}
