// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// An account store: only the local machine's can be opened here.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
            : this(contextType, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException(
                    "The server could not be contacted: no directory server can be reached on this platform.");
            }

            ContextType = contextType;
            Name = name ?? Environment.MachineName;
        }

        public ContextType ContextType { get; private set; }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }
}
