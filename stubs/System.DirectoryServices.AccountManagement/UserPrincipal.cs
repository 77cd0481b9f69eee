// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows only the built-in groups every Windows machine
// has and no users; no account can be created; no domain controller can be reached.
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
        /// The local store holds no users here, so none is found.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return null;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return null;
        }
    }
}
