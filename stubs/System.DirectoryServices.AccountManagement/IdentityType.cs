// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }
}
