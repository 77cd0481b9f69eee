// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        public PrincipalContext Context { get; protected set; }

        public string Name { get; set; }

        public string SamAccountName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Whether the account is in the store (found there or saved).
        /// </summary>
        internal bool IsPersisted { get; set; }

        /// <summary>
        /// Adds a user account to the local store, or changes a saved one; the built-in groups can't be changed.
        /// </summary>
        public void Save()
        {
            LocalAccountStore.Save(AsUser("saved"));
            IsPersisted = true;
        }

        /// <summary>
        /// Deletes a saved user account from the local store; the built-in groups can't be deleted.
        /// </summary>
        public void Delete()
        {
            var user = AsUser("deleted");
            if (!IsPersisted)
            {
                throw new InvalidOperationException(string.Format("The account '{0}' can't be deleted: it was never saved.", SamAccountName));
            }

            LocalAccountStore.Delete(user.SamAccountName);
            IsPersisted = false;
        }

        public void Dispose()
        {
        }

        private UserPrincipal AsUser(string change)
        {
            var user = this as UserPrincipal;
            if (user == null)
            {
                throw new PrincipalOperationException(
                    string.Format("The group '{0}' can't be {1}: the built-in groups are fixed on this platform.", SamAccountName, change));
            }

            return user;
        }
    }
}
