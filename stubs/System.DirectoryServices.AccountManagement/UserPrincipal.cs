// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
        {
            Context = context;
            SamAccountName = samAccountName;
            Name = samAccountName;
        }

        /// <summary>
        /// Finds a saved account of the local store by its account name (the only identity it keeps); null when none.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return identityType == IdentityType.SamAccountName ? LocalAccountStore.Find(context, identityValue) : null;
        }
    }
}
