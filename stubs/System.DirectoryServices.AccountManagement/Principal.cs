// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows only the built-in groups every Windows machine
// has and no users; no account can be created; no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        public PrincipalContext Context { get; protected set; }

        public string Name { get; set; }

        public string SamAccountName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Refused: the accounts of the local store can't be changed on this platform.
        /// </summary>
        public void Save()
        {
            throw new PrincipalOperationException(
                string.Format("The account '{0}' can't be saved: there is no Windows account store on this platform.", SamAccountName));
        }

        /// <summary>
        /// Refused: the accounts of the local store can't be changed on this platform.
        /// </summary>
        public void Delete()
        {
            throw new PrincipalOperationException(
                string.Format("The account '{0}' can't be deleted: there is no Windows account store on this platform.", SamAccountName));
        }

        public void Dispose()
        {
        }
    }
}
